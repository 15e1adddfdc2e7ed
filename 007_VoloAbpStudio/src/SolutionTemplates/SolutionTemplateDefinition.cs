/*
 * Describes a solution template. It adds to the shared template metadata a dictionary of the
 * module templates that belong to it.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.SolutionTemplates;

public class SolutionTemplateDefinition : TemplateDefinitionBase
{
    /// <summary>
    /// GetDefinition looks entries up by the full colon-containing name, e.g. "app:mod". An entry
    /// keyed only as "mod" would not be found that way.
    /// </summary>
    public Dictionary<string, ModuleTemplateDefinition> Modules { get; set; }

    public SolutionTemplateDefinition(string name, ILocalizableString title, ILocalizableString description, Type builderType, string? icon = "fa-regular fa-file-code", string? linkToDocumentation = null, StudioLicenseType minAcceptableLicenseType = StudioLicenseType.CommunityEdition, StudioLicenseType? supportOldOrganizationLicenseType = null, ILocalizableString? limitationWarningMessage = null) : base(name, title, description, builderType, icon, linkToDocumentation, minAcceptableLicenseType, supportOldOrganizationLicenseType, limitationWarningMessage)
    {
        // Starts empty for each instance, so Modules is never null unless a caller assigns null.
        Modules = new Dictionary<string, ModuleTemplateDefinition>();
    }
}
