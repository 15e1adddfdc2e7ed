/*
 * Limited-feature template description: name, localizable title and description, documentation
 * link, and a builder Type.
 */
using System;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Limitations;

namespace Volo.Abp.Studio.SolutionTemplates;

public interface ITemplateDefinition : ILimitedFeature
{
    string Name { get; set; }
    ILocalizableString Title { get; set; }

    ILocalizableString Description { get; set; }

    string LinkToDocumentation { get; set; }
    
    Type BuilderType { get; set; }
}
