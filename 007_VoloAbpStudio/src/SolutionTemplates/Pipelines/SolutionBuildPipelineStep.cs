/*
 * Defines the single async operation that every pipeline step implements against the shared build
 * context.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public abstract class SolutionBuildPipelineStep
{
    public abstract Task ExecuteAsync(SolutionBuildPipelineContext context);
}
