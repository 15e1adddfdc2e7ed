/*
 * Maps template type keys to upgrader types and to availability checker types. Both dictionaries
 * start empty and can only be filled by adding entries.
 */
using System;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Modifying.Upgrading;

public class SolutionUpgradingOptions
{
    public Dictionary<string, Type> Upgraders { get; }

    public Dictionary<string, Type> AvailabilityCheckers { get; }

    public SolutionUpgradingOptions()
    {
        // Both dictionaries use the default string comparer, so keys match case-sensitively.
        Upgraders = new Dictionary<string, Type>();
        AvailabilityCheckers = new Dictionary<string, Type>();
    }
}
