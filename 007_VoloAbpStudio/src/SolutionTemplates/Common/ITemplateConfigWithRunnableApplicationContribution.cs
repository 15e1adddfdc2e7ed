/*
 * Template configuration mixin that asynchronously yields RunnableApplicationContribution entries,
 * combining target solution, output folder, solution name and solution folder members.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithRunnableApplicationContribution : ITemplateConfigWithTargetSolution,
    ITemplateConfigWithOutputFolderAndSolutionName, ITemplateConfigWithSolutionFolder
{
    Task<List<RunnableApplicationContribution>> GetRunnableApplicationsAsync();
}
