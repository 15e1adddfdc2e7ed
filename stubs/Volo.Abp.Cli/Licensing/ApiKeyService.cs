// Stands in for the command-line host's licence client (namespace Volo.Abp.Cli.Licensing). The
// licence server can't be reached and is not rebuilt: this stand-in always refuses, so no developer
// key and no licence is ever granted and the licence checks fall back to the community edition.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Licensing;

public interface IApiKeyService
{
    /// <summary>The developer key of the signed-in user, or null when none is granted.</summary>
    Task<DeveloperApiKeyResult?> GetApiKeyOrNullAsync(bool invalidateCache = false);
}

public class ApiKeyService : IApiKeyService, ITransientDependency
{
    public Task<DeveloperApiKeyResult?> GetApiKeyOrNullAsync(bool invalidateCache = false)
    {
        return Task.FromResult<DeveloperApiKeyResult?>(null);
    }
}

public class DeveloperApiKeyResult
{
    public string? ApiKey { get; set; }

    public string? OrganizationName { get; set; }

    public string? LicenseCode { get; set; }

    public LicenseType LicenseType { get; set; }

    public bool HasActiveLicense { get; set; }

    public bool IsTrialLicense { get; set; }

    public DateTime? LicenseStartTime { get; set; }

    public DateTime? LicenseEndTime { get; set; }
}

/// <summary>Starts at 1, so a result with no licence type set names none of them.</summary>
public enum LicenseType
{
    Individual = 1,
    Individual2,
    ProTeam,
    ProTeam2,
    Business,
    Business2,
    Enterprise,
    Enterprise2
}
