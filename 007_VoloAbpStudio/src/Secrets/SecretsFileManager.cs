/*
 * Writes encrypted secrets into one shared JSON file, which holds a global section, a per-solution
 * section, and per-solution run-profile and Kubernetes-profile sections. Every save follows the
 * same steps: make sure the file exists, read the whole object, replace one section's contents
 * with the non-null values passed in, remove any section left empty, and write the whole object
 * back. Profile renames go through the same read, change and write cycle. Only the values are
 * encrypted; the keys stay readable property names.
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

public class SecretsFileManager : JsonFileManagerBase, ISecretsFileManager, ITransientDependency
{
    private readonly IStringEncryptionService _stringEncryptionService;

    public SecretsFileManager(IStringEncryptionService stringEncryptionService)
    {
        _stringEncryptionService = stringEncryptionService;
    }

    public async Task SaveRunProfileSecretsAsync(string solutionId, string profileName, SecretInfo secrets)
    {
        // "runProfiles" and "kubernetesProfiles" are the top-level section names, and
        // SecretsInfoLoader reads the same literals, so the two classes must change together.
        await SaveProfileSecretsAsync(solutionId, "runProfiles", profileName, secrets);
    }
    
    public async Task SaveKubernetesProfileSecretsAsync(string solutionId, string profileName, SecretInfo secrets)
    {
        await SaveProfileSecretsAsync(solutionId, "kubernetesProfiles", profileName, secrets);
    }
    
    public async Task SaveSolutionSecretsAsync(string solutionId, SecretInfo secrets)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));
        Check.NotNull(secrets, nameof(secrets));

        // The file is created first so the read below always finds one, seeded with an empty
        // object on first use.
        await EnsureFileExistAsync();
        
        var json = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);

        var solutionsJobj = json.GetOrCreateProperty("solutions");
        var solutionJobj = solutionsJobj.GetOrCreateProperty(solutionId);
        
        // Clearing the section before writing makes the save a full replacement: any stored key
        // absent from secrets is dropped.
        solutionJobj.RemoveAll();

        // Null values are skipped, so passing a key with a null value deletes it instead of
        // storing an entry.
        foreach (var secret in secrets.Where(secret => secret.Value != null))
        {
            solutionJobj[secret.Key] = Encrypt(secret.Value);
        }

        // Example: with {"solutions":{"s1":{"a":"x"}}} and an empty secrets map, s1 is removed,
        // then solutions is empty and goes too, leaving {}.
        if (solutionJobj.Count == 0)
        {
            solutionsJobj.Property(solutionId)!.Remove();
            
            if (solutionsJobj.Count == 0)
            {
                json.Property("solutions")!.Remove();
            }
        }

        await SaveJsonObjectAsync(AbpStudioPaths.SecretsFile, json);
    }

    public async Task SaveGlobalSecretAsync(SecretInfo secrets)
    {
        Check.NotNull(secrets, nameof(secrets));

        await EnsureFileExistAsync();
        
        var json = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);

        // This is the same replace-and-prune flow as the solution save, with only one level: the
        // global section is removed once it has no non-null value left.
        var globalSecretsJobj = json.GetOrCreateProperty("global");
        globalSecretsJobj.RemoveAll();

        foreach (var secret in secrets.Where(secret => secret.Value != null))
        {
            globalSecretsJobj[secret.Key] = Encrypt(secret.Value);
        }

        if (globalSecretsJobj.Count == 0)
        {
            json.Property("global")!.Remove();
        }

        await SaveJsonObjectAsync(AbpStudioPaths.SecretsFile, json);
    }

    /// <summary>
    /// profilesName selects the run or Kubernetes section.
    /// </summary>
    private async Task SaveProfileSecretsAsync(string solutionId, string profilesName, string profileName, SecretInfo secrets)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));
        Check.NotNullOrWhiteSpace(profileName, nameof(profileName));
        Check.NotNull(secrets, nameof(secrets));

        await EnsureFileExistAsync();
        
        var json = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);

        // The nesting is section, then solution id, then profile name, then key with an encrypted
        // value, and the loader walks the same levels.
        var profilesJobj = json.GetOrCreateProperty(profilesName);
        var solutionJobj = profilesJobj.GetOrCreateProperty(solutionId);
        var profileJobj = solutionJobj.GetOrCreateProperty(profileName);
        
        profileJobj.RemoveAll();

        foreach (var secret in secrets.Where(secret => secret.Value != null))
        {
            profileJobj[secret.Key] = Encrypt(secret.Value);
        }

        // Pruning climbs the three levels in turn, so removing the last secret of the last profile
        // of the last solution deletes the whole section.
        if (profileJobj.Count == 0)
        {
            solutionJobj.Property(profileName)!.Remove();
            
            if (solutionJobj.Count == 0)
            {
                profilesJobj.Property(solutionId)!.Remove();
                
                if (profilesJobj.Count == 0)
                {
                    json.Property(profilesName)!.Remove();
                }
            }
        }

        await SaveJsonObjectAsync(AbpStudioPaths.SecretsFile, json);
    }

    public async Task UpdateKubernetesProfileNameAsync(string solutionId, string oldProfileName, string newProfileName)
    {
        await UpdateProfileNameAsync(solutionId, "kubernetesProfiles", oldProfileName, newProfileName);
    }

    public async Task UpdateRunProfileNameAsync(string solutionId, string oldProfileName, string newProfileName)
    {
        await UpdateProfileNameAsync(solutionId, "runProfiles", oldProfileName, newProfileName);
    }
    
    private async Task UpdateProfileNameAsync(string solutionId, string profilesName, string oldProfileName, string newProfileName)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));
        Check.NotNullOrWhiteSpace(oldProfileName, nameof(oldProfileName));
        Check.NotNullOrWhiteSpace(newProfileName, nameof(newProfileName));
        
        await EnsureFileExistAsync();
        
        // No value is decrypted or re-encrypted here; only the entry found under the old name is
        // passed to Rename before the object is saved.
        var json = await GetJsonObjectAsync(AbpStudioPaths.SecretsFile);

        var profilesJobj = json.GetOrCreateProperty(profilesName);
        var solutionJobj = profilesJobj.GetOrCreateProperty(solutionId);
        
        solutionJobj.GetOrCreateProperty(oldProfileName)
            .Rename(newProfileName);

        await SaveJsonObjectAsync(AbpStudioPaths.SecretsFile, json);
    }
    
    /// <summary>
    /// The key comes from AbpStudioConsts, and SecretsInfoLoader decrypts with the same key, so
    /// both sides must use it for stored values to read back.
    /// </summary>
    private string Encrypt(string value)
    {
        return _stringEncryptionService.Encrypt(value, AbpStudioConsts.SecretsEncryptionKey);
    }

    /// <summary>
    /// Creates the parent directory when needed, then seeds the file with "{}" so later reads parse
    /// an empty object; an existing file is left as it is.
    /// </summary>
    private async Task EnsureFileExistAsync()
    {
        if (!FileSystem.File.Exists(AbpStudioPaths.SecretsFile))
        {
            if (!FileSystem.Directory.Exists(FileSystem.Path.GetDirectoryName(AbpStudioPaths.SecretsFile)))
            {
                FileSystem.Directory.CreateDirectory(FileSystem.Path.GetDirectoryName(AbpStudioPaths.SecretsFile));
            }
            
            await FileSystem.File.WriteAllTextAsync(AbpStudioPaths.SecretsFile, "{}");
        }
    }
}
