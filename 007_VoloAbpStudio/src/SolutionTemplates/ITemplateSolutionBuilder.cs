/*
 * Contract with the same shape as ISolutionBuilder: builds from a SolutionBuilderContext and
 * returns a string.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.SolutionTemplates;

public interface ITemplateSolutionBuilder
{
    Task<string> BuildAsync(SolutionBuilderContext context);
}
