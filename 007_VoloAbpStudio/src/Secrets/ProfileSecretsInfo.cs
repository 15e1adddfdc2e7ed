/*
 * Maps each profile name to that profile's own set of secrets.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Secrets;

public class ProfileSecretsInfo : Dictionary<string, SecretInfo>
{
    
}
