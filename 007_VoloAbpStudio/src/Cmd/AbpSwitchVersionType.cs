/*
 * Lists three release channels, stored as a byte: Stable, Preview and Nightly.
 */
namespace Volo.Abp.Studio.Cmd;

public enum AbpSwitchVersionType : byte
{
    Stable,
    Preview,
    Nightly,
}
