/*
 * Multi-select form of UI framework choice; the HashSet properties keep each framework name at
 * most once, so adding a duplicate has no effect.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithUiFrameworks
{
    public HashSet<string> UiFrameworks { get; set; }

    public HashSet<string> DefaultUiFrameworks { get; set; }

    string[] GetValidUiFrameworks();
}
