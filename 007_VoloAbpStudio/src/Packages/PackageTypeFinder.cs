/*
 * The checks run in a fixed order and the first hit wins: test markers, then the WebAssembly SDK,
 * then the web SDK, then library name suffixes. Only the web SDK branch looks at the name to pick
 * a host kind.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Building;

namespace Volo.Abp.Studio.Packages;

/// <summary>
/// Works out the role of a project from its .csproj: test projects by their test SDK reference,
/// runnable hosts by their web SDK (the kind taken from the name), libraries by the name's layer
/// suffix (e.g. ".Domain.Shared"), and "lib" for any other library.
/// </summary>
public class PackageTypeFinder : IPackageTypeFinder
{
    /// <summary>
    /// Roles are tried in this order, and the first whose suffix from GetPackageSuffix ends the
    /// name wins. lib.auth, lib.signalr and lib.test are not listed, so auth or SignalR libraries
    /// fall back to plain "lib".
    /// </summary>
    private static readonly string[] LibraryTypes =
    {
        PackageRoleTypes.LibDomainShared, PackageRoleTypes.LibDomain, PackageRoleTypes.LibApplicationContracts,
        PackageRoleTypes.LibApplication, PackageRoleTypes.LibEf, PackageRoleTypes.LibHttpApiClient,
        PackageRoleTypes.LibHttpApi, PackageRoleTypes.LibMongodb, PackageRoleTypes.LibMvc,
        PackageRoleTypes.LibBlazorWasm, PackageRoleTypes.LibBlazorServer, PackageRoleTypes.LibBlazor
    };

    /// <summary>
    /// This has no value until it is assigned from outside, and every call reads through it.
    /// </summary>
    public IFileSystem FileSystem { get; set; } = null!;

    public async Task<string> CalculatePackageTypeAsync(string packagePath, string packageName)
    {
        var csprojPath = packagePath.EnsureCsprojPath();
        // A missing .csproj reads as empty text, so only the name checks apply: "Acme.Tests" still
        // gives lib.test, and a web project gets a library role.
        var content = FileSystem.File.Exists(csprojPath) ? await FileSystem.File.ReadAllTextAsync(csprojPath) : string.Empty;

        // This is checked first, so a test project built on the web SDK is lib.test, not a host.
        if (content.Contains("Microsoft.NET.Test.Sdk") || packageName.EndsWith(".Tests", StringComparison.OrdinalIgnoreCase))
        {
            return PackageRoleTypes.LibTest;
        }

        if (content.Contains("Microsoft.NET.Sdk.BlazorWebAssembly"))
        {
            return PackageRoleTypes.HostBlazorWasm;
        }

        if (content.Contains("Microsoft.NET.Sdk.Web"))
        {
            return GetHostType(packageName);
        }

        return LibraryTypes.FirstOrDefault(type => packageName.EndsWith(PackageBuilderBase.GetPackageSuffix(type), StringComparison.OrdinalIgnoreCase))
               ?? PackageRoleTypes.CsharpLibrary;
    }

    /// <summary>
    /// The suffixes are tried in order and any other name falls through, e.g.
    /// "Acme.Shop.HttpApi.Host" gives host.http-api.
    /// </summary>
    private static string GetHostType(string packageName)
    {
        bool EndsWith(params string[] suffixes) => suffixes.Any(s => packageName.EndsWith(s, StringComparison.OrdinalIgnoreCase));

        if (EndsWith(".AuthServer"))
        {
            return PackageRoleTypes.HostAuth;
        }

        if (EndsWith(".Gateway"))
        {
            return PackageRoleTypes.HostApiGatewayOcelot;
        }

        if (EndsWith(".Web", ".Web.Host", ".Mvc"))
        {
            return PackageRoleTypes.HostMvc;
        }

        if (EndsWith(".Blazor", ".Blazor.Server", ".Blazor.Host"))
        {
            return PackageRoleTypes.HostBlazorServer;
        }

        return PackageRoleTypes.HostHttpApi;
    }
}
