/*
 * Template configuration mixin adding a file management flag to the inherited multi-tenancy flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithFileManagementModuleOption : ITemplateConfigWithMultiTenancyOption
{
    bool FileManagement { get; set; }
}
