using System.Collections.Generic;

namespace Volo.Abp.Studio.Analyzing;

public class AnalyzerOptions
{
    /// <summary>Packages of these roles are not analysed.</summary>
    public List<string> IgnoredPackageTypes { get; } = new();
}
