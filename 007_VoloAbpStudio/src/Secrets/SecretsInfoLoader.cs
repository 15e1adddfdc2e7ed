/*
 * Reads the encrypted secrets file written by SecretsFileManager and returns decrypted values, as
 * a full snapshot for one solution, as one section, or as a single resolved key. Each method first
 * checks that the file exists, returning an empty map or null if it does not, and then reads the
 * whole JSON object. The level-based lookup walks from the most specific level toward global
 * through GetSecretLevelHierarchy and returns the first value it finds. Nothing here writes the
 * file back.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.Secrets;

public class SecretsInfoLoader : JsonFileManagerBase, ISecretsInfoLoader, ITransientDependency
{
    private readonly IStringEncryptionService _stringEncryptionService;

    public SecretsInfoLoader(IStringEncryptionService stringEncryptionService)
    {
        _stringEncryptionService = stringEncryptionService;
    }

    public async Task<SolutionSecretsInfo> LoadSecretsAsync(string solutionId)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));

        var secretsInfo = new SolutionSecretsInfo();

        // A missing file is not an error: callers get empty maps, as if no secret had ever been
        // saved.
        if (!FileSystem.File.Exists(AbpStudioPaths.SecretsFile))
        {
            return secretsInfo;
        }
        
        var jsonObject = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);

        // The object is never saved, so these calls leave the file on disk unchanged.
        var globalSecretsJson = jsonObject.GetOrCreateProperty("global");
        var solutionsSecretsJson = jsonObject.GetOrCreateProperty("solutions");
        var runProfilesSecretsJson = jsonObject.GetOrCreateProperty("runProfiles");
        var kubernetesSecretsJson = jsonObject.GetOrCreateProperty("kubernetesProfiles");
        
        var solutionSecretsJson = solutionsSecretsJson.GetOrCreateProperty(solutionId);
        
        foreach (var prop in globalSecretsJson.Properties())
        {
            // ToString on a string token gives the stored cipher text, which Decrypt turns back
            // into the plain value.
            secretsInfo.GlobalSecrets.Add(prop.Name, Decrypt(prop.Value.ToString()));
        }
        
        foreach (var prop in solutionSecretsJson.Properties())
        {
            secretsInfo.SolutionSecrets.Add(prop.Name, Decrypt(prop.Value.ToString()));
        }
        
        // Run profiles secrets
        var solutionRunProfileSecretsProp = runProfilesSecretsJson.Properties().FirstOrDefault(x => x.Name == solutionId);
        // Looking the entry up with FirstOrDefault means a solution with no run-profile secrets
        // leaves RunProfileSecrets empty.
        if (solutionRunProfileSecretsProp != null)
        {
            // Each solution entry and each profile entry must be a JSON object; any other token
            // makes the cast throw InvalidCastException.
            foreach (var runProfileProp in ((JObject)solutionRunProfileSecretsProp.Value).Properties())
            {
                // The profile's map is added before its secrets so the inner loop can index it by
                // name, and a profile with no secrets still appears with an empty map.
                secretsInfo.RunProfileSecrets.Add(runProfileProp.Name, new SecretInfo());
                
                foreach (var runProfilePropSecret in ((JObject)runProfileProp.Value).Properties())
                {
                    secretsInfo.RunProfileSecrets[runProfileProp.Name].Add(runProfilePropSecret.Name, 
                        Decrypt(runProfilePropSecret.Value.ToString()));
                }
            }
        }
        
        // Kubernetes Profiles Secrets
        var solutionKubernetesProfileSecretsProp = kubernetesSecretsJson.Properties().FirstOrDefault(x => x.Name == solutionId);
        // This is the same two-level walk as for run profiles, filling KubernetesProfileSecrets
        // from the kubernetesProfiles section.
        if (solutionKubernetesProfileSecretsProp != null)
        {
            foreach (var kubernetesProfileProp in ((JObject)solutionKubernetesProfileSecretsProp.Value).Properties())
            {
                secretsInfo.KubernetesProfileSecrets.Add(kubernetesProfileProp.Name, new SecretInfo());
                
                foreach (var kubernetesProfilePropSecret in ((JObject)kubernetesProfileProp.Value).Properties())
                {
                    secretsInfo.KubernetesProfileSecrets[kubernetesProfileProp.Name].Add(kubernetesProfilePropSecret.Name, 
                        Decrypt(kubernetesProfilePropSecret.Value.ToString()));
                }
            }
        }

        return secretsInfo;
    }

    public async Task<SecretInfo> LoadGlobalSecretsAsync()
    {
        var globalSecrets = new SecretInfo();

        if (!FileSystem.File.Exists(AbpStudioPaths.SecretsFile))
        {
            return globalSecrets;
        }
        
        var json = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);
        var globalSecretsJson = json.GetOrCreateProperty("global");
        
        foreach (var prop in globalSecretsJson.Properties())
        {
            globalSecrets.Add(prop.Name, Decrypt(prop.Value.ToString()));
        }

        return globalSecrets;
    }

    public async Task<SecretInfo> LoadRunProfileSecretsAsync(string solutionId, string profileName)
    {
        return await LoadProfileSecretsAsync(solutionId, profileName, "runProfiles");
    }
    
    public async Task<SecretInfo> LoadKubernetesProfileSecretsAsync(string solutionId, string profileName)
    {
        return await LoadProfileSecretsAsync(solutionId, profileName, "kubernetesProfiles");
    }

    private async Task<SecretInfo> LoadProfileSecretsAsync(string solutionId, string profileName, string profileType)
    {
        // profileName is not checked; a null or unknown name matches no property and yields an
        // empty map.
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));

        var secretsInfo = new SecretInfo();

        if (!FileSystem.File.Exists(AbpStudioPaths.SecretsFile))
        {
            return secretsInfo;
        }

        var jsonObject = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);
        var profilesSecretsJson = jsonObject.GetOrCreateProperty(profileType);
        
        var solutionProfileSecretJobj =
            profilesSecretsJson.Properties()
                .FirstOrDefault(x => x.Name == solutionId);
        
        
        if (solutionProfileSecretJobj != null)
        {
            var profileSecretsProp =
                ((JObject)solutionProfileSecretJobj.Value).Properties()
                    .FirstOrDefault(x => x.Name == profileName);
            
            if (profileSecretsProp != null)
            {
                // Example: if runProfiles.s1.web holds {"Key": cipher}, loading (s1, web,
                // "runProfiles") returns {"Key": plain}.
                foreach (var profileSecretProp in ((JObject)profileSecretsProp.Value).Properties())
                {
                    secretsInfo.Add(profileSecretProp.Name, Decrypt(profileSecretProp.Value.ToString()));
                }
            }
        }

        return secretsInfo;
    }

    public async Task<string?> GetSecretAsCalculatedAsync(string solutionId, string? profileName, string key)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));
        
        if (!FileSystem.File.Exists(AbpStudioPaths.SecretsFile))
        {
            return null;
        }
        
        var obj = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);
        
        if (solutionId != null)
        {
            // In this overload, a profile name means the key is read only from kubernetesProfiles,
            // and otherwise only from the solution section; nothing falls back to another level,
            // so a key missing at the chosen level gives null.
            if (profileName != null)
            {
                // Each ?. stops at the first missing level, and the is pattern passes only a value
                // that was found to Decrypt.
                return obj["kubernetesProfiles"]?[solutionId]?[profileName]?[key]?.ToString() is { } profileValue ? Decrypt(profileValue) : null;
            }

            return obj["solutions"]?[solutionId]?[key]?.ToString() is { } solutionValue ? Decrypt(solutionValue) : null;
        }

        return obj["global"]?[key]?.ToString() is { } globalValue ? Decrypt(globalValue) : null;
    }

    public async Task<string?> GetSecretAsCalculatedAsync(SecretLevel level, string key, string? solutionId = null, string? profileName = null)
    {
        if (!FileSystem.File.Exists(AbpStudioPaths.SecretsFile))
        {
            return null;
        }

        var secretsRootObj = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);
        
        // Example: level RunProfile yields RunProfile, then Solution, then Global; if only the
        // solution section holds the key, the run-profile lookup gives null and the solution
        // lookup gives the cipher text, which is decrypted and returned. The query is lazy, so
        // levels after the first hit are never read and Decrypt runs at most once.
        return GetSecretLevelHierarchy(level)
            .Select(secretLevel =>
            {
                switch (secretLevel)
                {
                    case SecretLevel.Global:
                        return secretsRootObj["global"]?[key]?.ToString();
                    
                    case SecretLevel.Solution:
                        return secretsRootObj["solutions"]?[solutionId]?[key]?.ToString();
                    
                    case SecretLevel.RunProfile:
                        return secretsRootObj["runProfiles"]?[solutionId]?[profileName]?[key]?.ToString();
                    
                    case SecretLevel.KubernetesProfile:
                        return secretsRootObj["kubernetesProfiles"]?[solutionId]?[profileName]?[key]?.ToString();
                }
                
                // Any level without a case here yields null and is passed over.
                return null;
            })
            .OfType<string>() // Removes the nulls
            .Select(Decrypt)
            .FirstOrDefault();
    }
    
    /// <summary>
    /// Levels come from most specific to least: KubernetesProfile or RunProfile yields itself, then
    /// Solution, then Global; Solution yields itself, then Global; Global yields only itself; any
    /// other value yields nothing, so the lookup returns null. A Kubernetes lookup never consults
    /// run profiles. Because the method is protected virtual, a derived class can change this
    /// order.
    /// </summary>
    protected virtual IEnumerable<SecretLevel> GetSecretLevelHierarchy(SecretLevel level)
    {
        if (level == SecretLevel.KubernetesProfile)
        {
            yield return SecretLevel.KubernetesProfile;
        }

        if (level == SecretLevel.RunProfile)
        {
            yield return SecretLevel.RunProfile;
        }

        if (level == SecretLevel.KubernetesProfile || level == SecretLevel.RunProfile || level == SecretLevel.Solution)
        {
            yield return SecretLevel.Solution;
        }

        if (level == SecretLevel.KubernetesProfile || level == SecretLevel.RunProfile || level == SecretLevel.Solution || level == SecretLevel.Global)
        {
            yield return SecretLevel.Global;
        }
    }

    /// <summary>
    /// This must use the same key as SecretsFileManager.Encrypt; a value encrypted with another key
    /// will not decrypt to its original.
    /// </summary>
    private string Decrypt(string value)
    {
        return _stringEncryptionService.Decrypt(value, AbpStudioConsts.SecretsEncryptionKey);
    }
}
