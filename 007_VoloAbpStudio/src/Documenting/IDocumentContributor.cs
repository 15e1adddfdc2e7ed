/*
 * Declares a transient contributor that builds into a shared StringBuilder, marked NotNull, from a
 * list of package models.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;

namespace Volo.Abp.Studio.Documenting;

public interface IDocumentContributor : ITransientDependency
{
    Task BuildAsync([NotNull] StringBuilder sb, List<PackageModel> packageModels);
}
