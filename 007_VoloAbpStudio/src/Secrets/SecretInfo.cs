/*
 * A string-to-string secret map; the list constructor copies the pairs through Add, so a repeated
 * key throws.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Secrets;

public class SecretInfo : Dictionary<string, string>
{
    public SecretInfo()
    {
        
    }
    
    public SecretInfo(List<KeyValuePair<string, string>> initialValues)
    {
        foreach (var pair in initialValues)
        {
            Add(pair.Key, pair.Value);
        }
    }
}
