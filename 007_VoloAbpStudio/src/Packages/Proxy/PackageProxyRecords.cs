namespace Volo.Abp.Studio.Packages.Proxy;

/// <summary>A C# client proxy generated into the package, keyed by application name and module.</summary>
public record PackageCsharpProxyRecord(
    string ApplicationName,
    string Url,
    string Folder,
    string Module,
    string ServiceType,
    bool WithoutContracts)
{
    public static string CalculateUniqueProxyName(string applicationName, string module)
    {
        return $"{applicationName}-{module}";
    }
}

/// <summary>A JavaScript client proxy generated into the package, keyed by application name and module.</summary>
public record PackageJavascriptProxyRecord(
    string ApplicationName,
    string Url,
    string Output,
    string Module,
    string ServiceType)
{
    public static string CalculateUniqueProxyName(string applicationName, string module)
    {
        return $"{applicationName}-{module}";
    }
}
