/*
 * Builds a text document for a module. Each of the module's packages is looked up in the package
 * store, and any stored analysis result for it is collected. Then every contributor type named in
 * the options is resolved from a new service scope and appends its section, in order, to one
 * shared StringBuilder, with a blank line after each. A package that has no analysis result is
 * left out and does not stop the build.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Packages.Analyzing;

namespace Volo.Abp.Studio.Documenting;

public class AbpDocumentBuilder : IAbpDocumentBuilder, ITransientDependency
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly AbpDocumentingOptions _options;
    private readonly IPackageStore _packageStore;
    private readonly IAnalyzeStore _analyzeStore;

    public AbpDocumentBuilder(
        IServiceScopeFactory serviceScopeFactory,
        IOptions<AbpDocumentingOptions> options,
        IPackageStore packageStore,
        IAnalyzeStore analyzeStore)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _options = options.Value;
        _packageStore = packageStore;
        _analyzeStore = analyzeStore;
    }

    public async Task<string> BuildAsync(ModuleInfo moduleInfo)
    {
        var packageInfoList = new List<Package.PackageInfo>();
        foreach (var modulePackage in moduleInfo.Packages)
        {
            packageInfoList.Add(await _packageStore.GetAsync(modulePackage.Value.Path));
        }

        var analyzeResults = new List<PackageModel>();
        foreach (var packageInfo in packageInfoList)
        {
            var foundAnalyzeResult = await _analyzeStore.GetOrNullAsync(packageInfo);
            if (foundAnalyzeResult != null)
            {
                analyzeResults.Add(foundAnalyzeResult);
            }
        }

        var documentContentBuilder = new StringBuilder();
        using (var scope = _serviceScopeFactory.CreateScope())
        {
            // Contributor types come from options, so each one must be registered in the
            // container, or GetRequiredService throws. The Select is lazy, so each contributor is
            // resolved inside the loop while the scope is still open.
            var contributors = _options.Contributors.Select(type => scope.ServiceProvider.GetRequiredService(type).As<IDocumentContributor>());
            foreach (var contributor in contributors)
            {
                await contributor.BuildAsync(documentContentBuilder, analyzeResults);
                documentContentBuilder.AppendLine();
            }
            return documentContentBuilder.ToString();
        }
    }
}
