/*
 * Resolves the template named in a build context and hands the build to the builder type that the
 * template's definition declares. It returns whatever string that builder produces.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Studio.SolutionTemplates;

public class SolutionBuilder : ISolutionBuilder, ITransientDependency
{
    public IServiceProvider ServiceProvider { get; }
    public AbpStudioSolutionTemplateOptions Options { get; }

    public SolutionBuilder(
        IOptions<AbpStudioSolutionTemplateOptions> options,
        IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        Options = options.Value;
    }

    public async Task<string> BuildAsync(SolutionBuilderContext context)
    {
        // Throws AbpStudioException when the name matches neither a solution template nor a module
        // template.
        var templateDefinition = Options.GetDefinition(context.TemplateName);

        // The builder comes from the context's service provider, not the one injected here.
        // GetRequiredService throws if the type is not registered, and the result is then cast to
        // ITemplateSolutionBuilder.
        var solutionTemplateBuilder = context.ServiceProvider.GetRequiredService(templateDefinition.BuilderType)
            .As<ITemplateSolutionBuilder>();

        return await solutionTemplateBuilder.BuildAsync(context);
    }
}
