/*
 * Registry of package builders keyed by template name, created empty; PackageBuilderFactory reads
 * it to pick a builder.
 */
using System.Collections.Generic;
using Volo.Abp.Studio;

namespace Volo.Abp.Studio.Packages.Building;

public class PackageBuilderOptions
{
    public Dictionary<string, PackageBuilderConfiguration> Builders { get; }

    public PackageBuilderOptions()
    {
        Builders = new Dictionary<string, PackageBuilderConfiguration>();
    }
}
