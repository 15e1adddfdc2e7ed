/*
 * MVC package builder that supplies only its own template path.
 */
namespace Volo.Abp.Studio.Packages.Building.Builders;

public class MvcPackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/Mvc";
}
