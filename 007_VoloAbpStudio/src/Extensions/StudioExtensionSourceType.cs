/*
 * Byte-sized source kind for an extension: a NuGet package or a local solution.
 */
namespace Volo.Abp.Studio.Extensions;

public enum StudioExtensionSourceType : byte
{
    NuGet,
    LocalSolution
}
