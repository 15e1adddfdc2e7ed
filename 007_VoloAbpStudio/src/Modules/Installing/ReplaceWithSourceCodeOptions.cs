/*
 * Per-module settings the converter reads to place and register a module's downloaded source.
 */
namespace Volo.Abp.Studio.Modules.Installing;

public class ReplaceWithSourceCodeOptions
{
    public string OutputFolder { get; set; }

    public bool ReplaceForAllModules { get; set; }

    public bool AddToSolutionFile { get; set; }

    public string SolutionFolder { get; set; }
}
