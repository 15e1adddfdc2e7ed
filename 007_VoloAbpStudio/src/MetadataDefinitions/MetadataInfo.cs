/*
 * Dictionary-based holder of string metadata entries. The list constructor adds each pair in order
 * through Add.
 */
using System.Collections.Generic;
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.MetadataDefinitions;

public class MetadataInfo : DictionaryBasedObject
{
    public MetadataInfo()
    {
    }
    
    public MetadataInfo(List<KeyValuePair<string, string>> initialValues)
    {
        foreach (var valuePair in initialValues)
        {
            Add(valuePair.Key, valuePair.Value);
        }
    }
}
