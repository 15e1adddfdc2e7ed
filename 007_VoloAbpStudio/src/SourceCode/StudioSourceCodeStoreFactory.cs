/*
 * Chooses a source code store by type name and resolves it from the service provider on each call.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.NPM;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.SourceCode;

public class StudioSourceCodeStoreFactory : ITransientDependency
{
    protected IServiceProvider ServiceProvider { get; }

    public StudioSourceCodeStoreFactory(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    public ISourceCodeStore GetSourceCodeStore(string type)
    {
        // Only the exact, case-sensitive string "npmPackage" selects the npm store. Any other
        // value, including null, gets the NuGet store.
        if (type == "npmPackage")
        {
            return ServiceProvider.GetRequiredService<NpmSourceCodeStore>();
        }
        else
        {
            return ServiceProvider.GetRequiredService<NugetSourceCodeStore>();
        }
    }
}
