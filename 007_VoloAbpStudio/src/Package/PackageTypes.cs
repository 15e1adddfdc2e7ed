using System;
using System.Collections.Generic;
using System.IO;
using Volo.Abp.Studio.Packages.Building;

namespace Volo.Abp.Studio.Package;

/// <summary>
/// The package roles (types) written in .abppkg files: "lib.*" for libraries and "host.*" for
/// runnable applications.
/// </summary>
public static class PackageRoleTypes
{
    public const string CsharpLibrary = "lib";
    public const string LibDomain = "lib.domain";
    public const string LibDomainShared = "lib.domain-shared";
    public const string LibApplication = "lib.application";
    public const string LibApplicationContracts = "lib.application-contracts";
    public const string LibEf = "lib.ef";
    public const string LibMongodb = "lib.mongodb";
    public const string LibHttpApi = "lib.http-api";
    public const string LibHttpApiClient = "lib.http-api-client";
    public const string LibMvc = "lib.mvc";
    public const string LibBlazor = "lib.blazor";
    public const string LibBlazorWasm = "lib.blazor-wasm";
    public const string LibBlazorServer = "lib.blazor-server";
    public const string LibSignalR = "lib.signalr";
    public const string LibAuth = "lib.auth";
    public const string LibTest = "lib.test";

    public const string HostHttpApi = "host.http-api";
    public const string HostMvc = "host.mvc";
    public const string HostAuth = "host.auth";
    public const string HostBlazorWasm = "host.blazor-wasm";
    public const string HostBlazorServer = "host.blazor-server";
    public const string HostApiGatewayOcelot = "host.api-gateway-ocelot";
}

public static class PackageTypes
{
    private static readonly string[] WebHosts =
    {
        PackageRoleTypes.HostHttpApi, PackageRoleTypes.HostMvc, PackageRoleTypes.HostBlazorServer
    };

    public static bool IsHostProject(string? role)
    {
        return role != null && role.StartsWith("host.", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUiProject(string? role)
    {
        return role is PackageRoleTypes.LibMvc or PackageRoleTypes.LibBlazor
            or PackageRoleTypes.LibBlazorWasm or PackageRoleTypes.LibBlazorServer;
    }

    /// <summary>The host roles that run a UI (or auth) library of the given role; null for other roles.</summary>
    public static List<string>? GetHostTypesOfUi(string? role)
    {
        return role switch
        {
            PackageRoleTypes.LibMvc => new List<string> { PackageRoleTypes.HostMvc },
            PackageRoleTypes.LibBlazor => new List<string> { PackageRoleTypes.HostBlazorServer, PackageRoleTypes.HostBlazorWasm },
            PackageRoleTypes.LibBlazorServer => new List<string> { PackageRoleTypes.HostBlazorServer },
            PackageRoleTypes.LibBlazorWasm => new List<string> { PackageRoleTypes.HostBlazorWasm },
            PackageRoleTypes.LibAuth => new List<string> { PackageRoleTypes.HostAuth },
            _ => null
        };
    }

    /// <summary>
    /// The roles of the packages that reference a package of the given role in a layered module,
    /// e.g. a domain package is referenced by the application and database packages.
    /// </summary>
    public static List<string> GetSuggestedInstallationType(string? role)
    {
        return role switch
        {
            PackageRoleTypes.LibDomainShared => new List<string> { PackageRoleTypes.LibDomain, PackageRoleTypes.LibApplicationContracts },
            PackageRoleTypes.LibDomain => new List<string> { PackageRoleTypes.LibApplication, PackageRoleTypes.LibEf, PackageRoleTypes.LibMongodb },
            PackageRoleTypes.LibApplicationContracts => new List<string> { PackageRoleTypes.LibApplication, PackageRoleTypes.LibHttpApi, PackageRoleTypes.LibHttpApiClient },
            PackageRoleTypes.LibApplication or PackageRoleTypes.LibEf or PackageRoleTypes.LibMongodb or PackageRoleTypes.LibHttpApi => new List<string>(WebHosts),
            PackageRoleTypes.LibHttpApiClient => new List<string> { PackageRoleTypes.LibMvc, PackageRoleTypes.LibBlazor, PackageRoleTypes.LibBlazorWasm, PackageRoleTypes.HostBlazorWasm },
            PackageRoleTypes.LibMvc or PackageRoleTypes.LibBlazor or PackageRoleTypes.LibBlazorServer or PackageRoleTypes.LibBlazorWasm or PackageRoleTypes.LibAuth
                => GetHostTypesOfUi(role)!,
            _ => new List<string>()
        };
    }

    /// <summary>The `dotnet new` template of a "csharp.*" package template, e.g. "csharp.console" gives "console".</summary>
    public static string GetDotnetTemplateName(string templateName)
    {
        var name = templateName.RemovePreFix("csharp.");
        return name switch
        {
            "library" or "class-library" => "classlib",
            "test" => "xunit",
            _ => name
        };
    }

    /// <summary>The module name with the suffix of the package type, e.g. "Acme.Shop" and "lib.domain" give "Acme.Shop.Domain".</summary>
    public static string CalculateDefaultPackageNameForModule(string moduleName, string packageType)
    {
        return PackageBuilderBase.EnsurePackageSuffix(moduleName, packageType);
    }
}

public static class PackageHelper
{
    /// <summary>The file name without ".abppkg", e.g. "src/Acme.Shop.Domain/Acme.Shop.Domain.abppkg" gives "Acme.Shop.Domain".</summary>
    public static string GetNameFromPath(string path)
    {
        return Path.GetFileName(path).RemovePostFix(StringComparison.OrdinalIgnoreCase, ".abppkg");
    }
}
