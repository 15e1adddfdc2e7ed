/*
 * Creates the additional modules requested by a template config that offers the modularity option,
 * and does nothing for any other config. For a modular solution, it first creates a "main" folder
 * in the .abpsln file and moves the root module into it. If no additional modules are listed, it
 * adds an empty "modules" folder and stops. Otherwise, each listed module is built by a new
 * SolutionBuilderContext that shares this pipeline's service provider.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class CreateAdditionalModulesStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithModularityOption modularity)
        {
            return;
        }

        var solutionManager = context.ServiceProvider.GetRequiredService<ISolutionManager>();
        // The cast throws InvalidCastException if the modular config does not also implement the
        // output-folder interface.
        var solutionConfig = (ITemplateConfigWithOutputFolderAndSolutionName)context.TemplateConfig;
        // For example, OutputFolder "C:\out" and FullName "Acme.Shop" give
        // "C:\out\Acme.Shop.abpsln".
        var solutionPath = Path.Combine(solutionConfig.OutputFolder, solutionConfig.SolutionName.FullName) + ".abpsln";

        if (modularity.IsModularSolution)
        {
            await solutionManager.CreateFolderAsync(solutionPath, "main");
            await solutionManager.MoveModuleAsync(solutionPath, solutionConfig.SolutionName.FullName, "main");

            if (modularity.AdditionalModules.Count == 0)
            {
                await solutionManager.CreateFolderAsync(solutionPath, "modules");
                return;
            }
        }

        var solutionBuilder = context.ServiceProvider.GetRequiredService<ISolutionBuilder>();

        // Non-modular configs skip the folder setup but still build any modules listed here.
        foreach (var additionalModule in modularity.AdditionalModules)
        {
            var newContext = new SolutionBuilderContext(context.ServiceProvider,
                                                        additionalModule.TemplateName,
                                                        additionalModule.TemplateConfig);

            await solutionBuilder.BuildAsync(newContext);
        }
    }
}
