/*
 * Declares edits to module source files: adding or removing a module dependency, reading the
 * namespaced module name, checking whether a file is a module, and adding an embedded-to-physical
 * replacement.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modifying;

public interface IAbpModuleFileManager
{
    Task AddDependencyAsync(string filePath, string moduleToAdd);

    Task RemoveDependencyAsync(string filePath, string abpModuleName);

    Task<string> ExtractModuleNameWithNamespace(string filePath);

    bool IsAbpModule(string filePath);

    Task AddReplaceEmbeddedByPhysicalAsync(string targetPackage, string referencePackage, string filePath, string referencePackageFilePath);
}
