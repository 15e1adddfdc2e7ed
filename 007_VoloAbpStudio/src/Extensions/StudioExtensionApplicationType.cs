/*
 * Tells whether an extension targets the UI or the CLI application.
 */
namespace Volo.Abp.Studio.Extensions;

public enum StudioExtensionApplicationType
{
    UI,
    CLI
}
