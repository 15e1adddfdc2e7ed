namespace Volo.Abp.Studio.SolutionTemplates.Common;

/// <summary>
/// A config whose generated files take the string encryption pass phrase of the target solution.
/// </summary>
public interface ITemplateConfigWithEmptyStringEncryptionString : ITemplateConfigWithTargetSolution
{
}
