/*
 * Template configuration mixin holding the selected languages as a list of LanguageInfo.
 */
using System.Collections.Generic;
using Volo.Abp.Localization;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithLanguageSelection
{
    List<LanguageInfo> SelectedLanguages { get; set; }
}
