/*
 * Template configuration mixin toggling local references, with three settable repository path
 * strings for framework, commercial and studio sources.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithLocalReferenceOption
{
    bool UseLocalReferences { get; set; }

    string LocalAbpFrameworkRepositoryPath { get; set; }

    string LocalAbpCommercialRepositoryPath { get; set; }

    string LocalAbpStudioRepositoryPath { get; set; }
}
