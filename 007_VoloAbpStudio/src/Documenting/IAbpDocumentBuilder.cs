/*
 * Declares a transient service that builds a document for a module and returns it as a string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modules;

namespace Volo.Abp.Studio.Documenting
{
    public interface IAbpDocumentBuilder : ITransientDependency
    {
        Task<string> BuildAsync(ModuleInfo moduleInfo);
    }
}
