/*
 * Describes a module template. It adds only a flag to the shared template metadata: whether a
 * build should be suggested once the module has been created.
 */
using System;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.SolutionTemplates;

public class ModuleTemplateDefinition : TemplateDefinitionBase
{
    public bool SuggestBuildAfterCreation { get; set; }

    /// <summary>
    /// Every other argument goes unchanged to the base constructor with the same defaults. The
    /// build suggestion is off unless the caller asks for it.
    /// </summary>
    public ModuleTemplateDefinition(string name, ILocalizableString title, ILocalizableString description, Type builderType, string? icon = "fa-regular fa-file-code", string? linkToDocumentation = null, StudioLicenseType minAcceptableLicenseType = StudioLicenseType.CommunityEdition, StudioLicenseType? supportOldOrganizationLicenseType = null, ILocalizableString? limitationWarningMessage = null, bool suggestBuildAfterCreation = false) : base(name, title, description, builderType, icon, linkToDocumentation, minAcceptableLicenseType, supportOldOrganizationLicenseType, limitationWarningMessage)
    {
        SuggestBuildAfterCreation = suggestBuildAfterCreation;
    }
}
