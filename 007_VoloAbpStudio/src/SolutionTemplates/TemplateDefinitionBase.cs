/*
 * Shared metadata for solution and module templates: a name, a localizable title and description,
 * an optional icon class and documentation link, and the builder type that SolutionBuilder
 * resolves. The license requirements and the limitation warning go straight to
 * LimitedFeatureObject's constructor.
 */
using System;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Limitations;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.SolutionTemplates;

public abstract class TemplateDefinitionBase : LimitedFeatureObject, ITemplateDefinition
{
    public string Name { get; set; }
    
    public ILocalizableString Title { get; set; }

    public ILocalizableString Description { get; set; }

    public string? Icon { get; set; }

    public string? LinkToDocumentation { get; set; }

    /// <summary>
    /// SolutionBuilder resolves this type from the service provider and casts it to
    /// ITemplateSolutionBuilder. It must therefore be registered and must implement that interface.
    /// </summary>
    public Type BuilderType { get; set; }

    /// <summary>
    /// The default icon applies only when the argument is left out. Passing null explicitly stores
    /// null.
    /// </summary>
    protected TemplateDefinitionBase(string name, ILocalizableString title, ILocalizableString description, Type builderType, string? icon = "fa-regular fa-file-code", string? linkToDocumentation = null, StudioLicenseType minAcceptableLicenseType = StudioLicenseType.CommunityEdition, StudioLicenseType? supportOldOrganizationLicenseType = null, ILocalizableString? limitationWarningMessage = null) : base(minAcceptableLicenseType, supportOldOrganizationLicenseType, limitationWarningMessage)
    {
        Name = name;
        Title = title;
        Description = description;
        Icon = icon;
        LinkToDocumentation = linkToDocumentation;
        BuilderType = builderType;
    }
}
