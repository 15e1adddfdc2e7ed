// Stands in for the command-line host's namespace Volo.Abp.Cli.IO. 007 imports it
// (Packages/Building/PackageBuilderBase.cs) but calls none of its types; this empty holder only
// makes the namespace exist for that using directive.
namespace Volo.Abp.Cli.IO;

internal static class NamespaceHolder
{
}
