/*
 * Works out the user's Studio licence tier from the developer API key and answers feature-gating
 * questions from it. The key and tier live in static state shared by every caller. CheckAsync
 * loads the key, either from an encrypted same-day cache file in the temp folder or from the API
 * key service, and then derives LicenseType. The static helpers read that state, so they reflect
 * whatever CheckAsync last computed.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Licensing;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Studio.Limitations;

namespace Volo.Abp.Studio.Licensing;

internal sealed class StudioModelHandler : ISingletonDependency
{
    private readonly IApiKeyService _apiKeyService;
    private readonly IStringEncryptionService _stringEncryptionService;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly IFileSystem _fileSystem;
    
    /// <summary>
    /// Feature types listed here are blocked by IsDisabledAccess even when the user's tier would
    /// otherwise allow them.
    /// </summary>
    public static List<Type> DisabledAccessFeatureTypes { get; } = new();
    
    public static DeveloperApiKeyResult? DeveloperApiKey { get; private set; }
    public static StudioLicenseType LicenseType { get; private set; }

    public StudioModelHandler(
        IApiKeyService apiKeyService, 
        IStringEncryptionService stringEncryptionService, 
        IJsonSerializer jsonSerializer, 
        IFileSystem fileSystem)
    {
        _apiKeyService = apiKeyService;
        _stringEncryptionService = stringEncryptionService;
        _jsonSerializer = jsonSerializer;
        _fileSystem = fileSystem;
    }
    
    /// <summary>
    /// Trial counts as paid here, while CommunityEdition does not.
    /// </summary>
    internal static bool IsPaidUser()
    {
        return StudioModelHandler.LicenseType.IsIn(StudioLicenseType.Trial,
            StudioLicenseType.Personal,
            StudioLicenseType.Team, 
            StudioLicenseType.Business, 
            StudioLicenseType.Enterprise);
    }
    
    internal static bool IsExtensionFeatureAvailable()
    {
        return false;
    }

    /// <summary>
    /// Purchase is offered only on the CommunityEdition and Trial tiers.
    /// </summary>
    internal static bool IsPurchaseAvailable()
    {
        return StudioModelHandler.LicenseType.IsIn(StudioLicenseType.CommunityEdition,
            StudioLicenseType.Trial);
    }
    
    /// <summary>
    /// Blocking needs an exact runtime type match in DisabledAccessFeatureTypes, so subclasses are
    /// not matched. The feature's minimum tier must also rank above CommunityEdition.
    /// </summary>
    internal static bool IsDisabledAccess(ILimitedFeature limitedFeature)
    {
        return DisabledAccessFeatureTypes.Contains(limitedFeature.GetType()) &&
               limitedFeature.MinAcceptableLicenseType > StudioLicenseType.CommunityEdition;
    }
    
    /// <summary>
    /// The key is fetched only while it is still null, but LicenseType is recomputed on every call.
    /// A licence expiring between calls is therefore noticed without fetching again.
    /// </summary>
    internal async Task CheckAsync()
    {
        if (DeveloperApiKey is null)
        {
            await this.SetDeveloperApiKeyAsync();
        }
        LicenseType = GetLicenseType();
    }

    /// <summary>
    /// Needs a paid, non-trial tier and a known licence start time. Licences that started before
    /// the fixed threshold get the old-organization tier in LimitedFeatureObject.HasAccess.
    /// </summary>
    internal static bool IsOldCustomer()
    {
        if (StudioModelHandler.LicenseType.IsIn(StudioLicenseType.CommunityEdition, StudioLicenseType.Trial) ||
            StudioModelHandler.DeveloperApiKey?.LicenseStartTime is null)
        {
            return false;
        }

        var oldCustomerThresholdDate = new DateTime(2024, 7, 23);
        
        return StudioModelHandler.DeveloperApiKey.LicenseStartTime < oldCustomerThresholdDate;
    }
    
    internal static StudioLicenseType GetK8sIntegrationMinAcceptableLicenseType()
    {
        return StudioLicenseType.Business;
    }
    
    internal static StudioLicenseType GetTieredMinAcceptableLicenseType()
    {
        return StudioLicenseType.Trial;
    }
    
    internal static StudioLicenseType GetTieredSupportOldOrganizationMinLicenseType()
    {
        return StudioLicenseType.Personal;
    }

    /// <summary>
    /// The order of the checks matters: a missing or inactive licence, or an expired end date,
    /// returns CommunityEdition before the trial flag is read. An expired trial therefore reports
    /// CommunityEdition, not Trial.
    /// </summary>
    private StudioLicenseType GetLicenseType()
    {
        if (DeveloperApiKey is not { HasActiveLicense: true })
        {
            return StudioLicenseType.CommunityEdition;
        }

        // Adds one day of grace. For a licence ending on the 10th, licenseEndDate is the 11th, and
        // 11th < 11th is false, so the user stays licensed on the 11th and drops to
        // CommunityEdition from the 12th. A null end time never expires.
        var licenseEndDate = DeveloperApiKey.LicenseEndTime?.Date.AddDays(1);

        if (licenseEndDate is not null && licenseEndDate < DateTime.Today)
        {
            return StudioLicenseType.CommunityEdition;
        }
        
        if (DeveloperApiKey.IsTrialLicense)
        {
            return StudioLicenseType.Trial;
        }
        
        return MapCliLicenseTypeToStudioLicenseType(DeveloperApiKey.LicenseType);
    }
    
    /// <summary>
    /// Without skipAccessTokenCheck, a missing CLI access token file returns early and leaves
    /// DeveloperApiKey as it was.
    /// </summary>
    internal async Task SetDeveloperApiKeyAsync(bool skipAccessTokenCheck = false)
    {
        if (!skipAccessTokenCheck && !this._fileSystem.File.Exists(CliPaths.AccessToken))
        {
            return;
        }

        var tempFile = this._fileSystem.Path.Combine(this._fileSystem.Path.GetTempPath(), "studio.tmp");
        if (this._fileSystem.File.Exists(tempFile))
        {
            // The cache is reused only if it was written today and after the access token file. A
            // new day or a rewritten token forces a fresh fetch from the service.
            if (this._fileSystem.File.GetLastWriteTime(tempFile).Date == DateTime.Now.Date &&
                this._fileSystem.File.GetLastWriteTime(tempFile) >
                this._fileSystem.File.GetLastWriteTime(CliPaths.AccessToken))
            {
                try
                {
                    var content = await this._fileSystem.File.ReadAllTextAsync(tempFile);
                    // If decryption or deserialization fails, the catch below sends control on to
                    // the service call instead of surfacing the error.
                    var data = this._stringEncryptionService.Decrypt(content, AbpStudioConsts.SecretsEncryptionKey);
                    StudioModelHandler.DeveloperApiKey =
                        this._jsonSerializer.Deserialize<DeveloperApiKeyResult>(data)!;
                    return;
                }
                catch (Exception)
                {
                    // falls back to fetching the key from the service
                }
            }
        }

        // The service result, possibly null, replaces the static key before any attempt to cache
        // it.
        StudioModelHandler.DeveloperApiKey = await this._apiKeyService.GetApiKeyOrNullAsync(false);
        
        try
        {
            var content = this._stringEncryptionService.Encrypt(
                _jsonSerializer.Serialize(StudioModelHandler.DeveloperApiKey)!,
                AbpStudioConsts.SecretsEncryptionKey);

            // A failed cache write is swallowed. The in-memory key is already set, so only later
            // loads lose the cache.
            await this._fileSystem.File.WriteAllTextAsync(tempFile, content);
        }
        catch (Exception)
        {
            // ignored
        }
    }
    
    /// <summary>
    /// Each CLI licence type and its "2" variant map to the same Studio tier. Any CLI type not
    /// listed falls back to CommunityEdition.
    /// </summary>
    private static StudioLicenseType MapCliLicenseTypeToStudioLicenseType(LicenseType licenseType)
    {
        return licenseType switch
        {
            Volo.Abp.Cli.Licensing.LicenseType.Individual or Volo.Abp.Cli.Licensing.LicenseType.Individual2 => StudioLicenseType.Personal,
            Volo.Abp.Cli.Licensing.LicenseType.ProTeam or Volo.Abp.Cli.Licensing.LicenseType.ProTeam2 => StudioLicenseType.Team,
            Volo.Abp.Cli.Licensing.LicenseType.Business or Volo.Abp.Cli.Licensing.LicenseType.Business2 => StudioLicenseType.Business,
            Volo.Abp.Cli.Licensing.LicenseType.Enterprise or Volo.Abp.Cli.Licensing.LicenseType.Enterprise2 => StudioLicenseType.Enterprise,
            _ => StudioLicenseType.CommunityEdition
        };
    }
}
