// Stands in for the command-line host's constants and paths (namespace Volo.Abp.Cli). The paths are
// real folders under the user's home; the web addresses are settings (environment variables), since
// the maker's servers can't be reached from here.
namespace Volo.Abp.Cli;

public static class CliConsts
{
    public const string HttpClientName = "AbpHttpClient";
}

public static class CliPaths
{
    /// <summary>Read on every access, so a changed HOME (e.g. a test's temp home) is followed.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".abp", "cli");

    /// <summary>Written by the login command, read by the licence check.</summary>
    public static string AccessToken => Path.Combine(Root, "access-token.bin");
}

public static class CliUrls
{
    public static string WwwAltaTroProduction => Setting("ABP_CLI_WWW_URL", "http://localhost/");

    public static string GetNuGetServiceIndexUrl(string apiKey)
    {
        return Setting("ABP_CLI_NUGET_URL", "http://localhost/").TrimEnd('/') + "/" + apiKey + "/v3/index.json";
    }

    private static string Setting(string name, string defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value.TrimEnd('/') + "/";
    }
}
