namespace Volo.Abp.Studio.SolutionTemplates.Common;

/// <summary>
/// Marks the config of a module template that is created on its own (not from the templates of a
/// target solution).
/// </summary>
public interface ITemplateConfigIndependentModule
{
}
