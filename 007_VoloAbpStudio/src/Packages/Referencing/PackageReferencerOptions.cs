/*
 * Maps package type strings to the referencer types the factory resolves; empty until configured.
 */
using System;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Packages.Referencing;

public class PackageReferencerOptions
{
    public Dictionary<string, Type> Referencers { get; }

    public PackageReferencerOptions()
    {
        Referencers = new Dictionary<string, Type>();
    }
}
