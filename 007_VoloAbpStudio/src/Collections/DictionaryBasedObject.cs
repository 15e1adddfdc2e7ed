/*
 * A string-to-string dictionary with no members of its own added.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Collections;

public class DictionaryBasedObject : Dictionary<string, string>
{
    
}
