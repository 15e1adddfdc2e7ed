/*
 * Selects which packages of a target module should receive each package of a module being
 * installed (the reference module), and copies EF Core model builder extension calls into the
 * target's DbContext. Packages are loaded one by one through the package store. The
 * Is*Architecture tests classify a module by its package count and roles, and GetTargetModuleType
 * and GetReferenceModuleType turn those tests into a TemplateType. GetTargetPackages uses the two
 * types to pick a per-shape rule set and returns a filtered list of target packages. Some rules
 * also search the target's .csproj text through the FileSystem property, and an empty result means
 * the reference package is placed nowhere.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Volo.Abp.DependencyInjection;
using Volo.Abp.IO;
using Volo.Abp.Studio.Analyzing.Models.Database;
using Volo.Abp.Studio.Modules.Installing.Modifying;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Modules.Installing;

/// <summary>
/// Abstract, so these rules are used through subclasses; the only state is the file system and the
/// two injected collaborators.
/// </summary>
public abstract class ModuleInstallerBase
{
    /// <summary>
    /// Public and settable, so the file system used for the .csproj reads in
    /// DoesKeywordExistInTargetPackageCsproj can be swapped after construction, for example for an
    /// in-memory System.IO.Abstractions implementation.
    /// </summary>
    public IFileSystem FileSystem { get; set; }

    protected readonly IPackageStore _packageStore;
    private readonly IEfCoreDbContextModifier _efCoreDbContextModifier;

    protected ModuleInstallerBase(IPackageStore packageStore, IFileSystem fileSystem, IEfCoreDbContextModifier efCoreDbContextModifier)
    {
        _packageStore = packageStore;
        _efCoreDbContextModifier = efCoreDbContextModifier;
        FileSystem = fileSystem;
    }

    /// <summary>
    /// Awaits one store lookup per entry of module.Packages in turn, so the result follows the
    /// entries' enumeration order; only each entry's Value.Path is used.
    /// </summary>
    protected async Task<List<PackageInfo>> GetPackagesAsync(ModuleInfo module)
    {
        var packages = new List<PackageInfo>();
        foreach (var package in module.Packages)
        {
            packages.Add(await _packageStore.GetAsync(package.Value.Path));
        }
        return packages;
    }
    
    /// <summary>
    /// Same sequential walk as GetPackagesAsync, but fetches the analyzed form, whose Analyze
    /// contents feed FindModelBuilderConfigurationMethods.
    /// </summary>
    protected async Task<List<PackageInfoWithAnalyze>> GetModulePackagesWithAnalysisAsync(ModuleInfo module)
    {
        var packages = new List<PackageInfoWithAnalyze>();
        foreach (var package in module.Packages)
        {
            packages.Add(await _packageStore.GetWithAnalyzeAsync(package.Value.Path));
        }
        return packages;
    }

    /// <summary>
    /// When the reference package exposes no model builder extension methods, the modifier is not
    /// called at all; skipPostInstallingOperations is passed through unchanged.
    /// </summary>
    protected async Task AddModelBuilderExtensionMethodsAsync(
        PackageInfo targetPackage, 
        PackageInfoWithAnalyze referencePackage, 
        bool skipPostInstallingOperations = false)
    {
        var modelBuilderConfigurationMethods = FindModelBuilderConfigurationMethods(referencePackage);

        if (modelBuilderConfigurationMethods.Any())
        {
            await _efCoreDbContextModifier.AddModelBuilderExtensionMethodsAsync(targetPackage, modelBuilderConfigurationMethods, skipPostInstallingOperations);
        }
    }

    /// <summary>
    /// Names are built as Namespace.Name, e.g. a method ConfigureFoo in namespace
    /// Foo.EntityFrameworkCore becomes "Foo.EntityFrameworkCore.ConfigureFoo". Only contents tagged
    /// EfCoreDbContext are read, each is cast to EfCoreDbContextAnalyzeModel, and names repeated
    /// across several DbContexts are kept as duplicates.
    /// </summary>
    protected List<string> FindModelBuilderConfigurationMethods(PackageInfoWithAnalyze package)
    {
         var efCoreModelBuilderExtensions = package.Analyze?.Contents
            .Where(y => y.ContentType == AnalyzeContentTypes.EfCoreDbContext)
            .Cast<EfCoreDbContextAnalyzeModel>();

         // A null Analyze makes the whole ?. chain null, so a package without analysis yields an
         // empty list.
         if (efCoreModelBuilderExtensions is null)
         {
             return new List<string>();
         }

         var list = new List<string>();
         foreach (var efCoreModelBuilderExtension in efCoreModelBuilderExtensions)
         {
             efCoreModelBuilderExtension.ModelBuilderExtensionMethods.ForEach(x => list.Add($"{x.Namespace}.{x.Name}"));
         }

         return list;
    }

    /// <summary>
    /// The order of the checks picks the rule set. Host or role-less reference packages map
    /// nowhere; a non-layered target wins over any reference type; the microservice rules need a
    /// microservice reference and a target with the microservice shape; a standard-module reference
    /// comes next; everything else uses the layered rules. Example: a MicroserviceService reference
    /// into a NoLayers target goes to the non-layered rules, because that test runs first.
    /// </summary>
    protected List<PackageInfo> GetTargetPackages(
        List<PackageInfo> targetModulePackages, 
        PackageInfo referencePackage,
        TemplateType targetModuleTemplateType,
        TemplateType referenceModuleTemplateType
        )
    {
        if (PackageTypes.IsHostProject(referencePackage.Role) || string.IsNullOrEmpty(referencePackage.Role))
        {
            return new List<PackageInfo>();
        }
        
        if (targetModuleTemplateType is TemplateType.NoLayers 
            or TemplateType.NoLayersBlazorWasm 
            or TemplateType.NoLayersBlazorWebApp)
        {
            return GetTargetPackagesForNonLayeredArchitecture(targetModulePackages, referencePackage, targetModuleTemplateType);      
        }

        // The target's shape is re-tested from its packages here, not read from
        // targetModuleTemplateType.
        if (referenceModuleTemplateType == TemplateType.MicroserviceService && IsMicroserviceServiceArchitecture(targetModulePackages))
        {
            return GetTargetPackagesForMicroserviceServiceArchitecture(targetModulePackages, referencePackage);
        }

        if (referenceModuleTemplateType == TemplateType.StandardModule)
        {
            return GetTargetPackagesForStandardModuleArchitecture(targetModulePackages, referencePackage, targetModuleTemplateType);
        }

        return GetTargetPackagesForLayeredArchitecture(targetModulePackages, referencePackage);
    }

    /// <summary>
    /// Database provider libraries are filtered first: an EF Core or MongoDB library is only kept
    /// when the target's project file mentions that provider. The HostHttpApi package's .csproj is
    /// read when one exists, otherwise the first package's; an empty target list makes First throw.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForNonLayeredArchitecture(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage,
        TemplateType targetModuleTemplateType
    )
    {
        if (referencePackage.Role == PackageRoleTypes.LibEf)
        {
            if (!DoesKeywordExistInTargetPackageCsproj(
                    targetModulePackages.FirstOrDefault(x => x.Role == PackageRoleTypes.HostHttpApi) ??
                    targetModulePackages.First(), "EntityFrameworkCore"))
            {
                return new List<PackageInfo>();
            }
        }
        else if (referencePackage.Role == PackageRoleTypes.LibMongodb)
        {
            if (!DoesKeywordExistInTargetPackageCsproj(
                    targetModulePackages.FirstOrDefault(x => x.Role == PackageRoleTypes.HostHttpApi) ??
                    targetModulePackages.First(), "MongoDB"))
            {
                return new List<PackageInfo>();
            }
        }

        // The Blazor WebAssembly and Blazor Web App layouts have their own rule sets, reached only
        // after the provider check above has passed.
        if (targetModuleTemplateType == TemplateType.NoLayersBlazorWasm)
        {
            return GetTargetPackagesForNonLayeredBlazorWasmArchitecture(targetModulePackages, referencePackage);
        }
        
        if (targetModuleTemplateType == TemplateType.NoLayersBlazorWebApp)
        {
            return GetTargetPackagesForNonLayeredBlazorWebAppArchitecture(targetModulePackages, referencePackage);
        }

        // SignalR and auth libraries go to every MVC, Blazor Server or HTTP API host in the
        // target.
        if (referencePackage.Role == PackageRoleTypes.LibSignalR)
        {
            return targetModulePackages
                .Where(x => x.Role is (PackageRoleTypes.HostMvc or PackageRoleTypes.HostBlazorServer or PackageRoleTypes.HostHttpApi) )
                .ToList();
        }

        if (referencePackage.Role == PackageRoleTypes.LibAuth)
        {
            return targetModulePackages
                .Where(x => x.Role is (PackageRoleTypes.HostMvc or PackageRoleTypes.HostBlazorServer or PackageRoleTypes.HostHttpApi) )
                .ToList();
        }
       
        // A UI library is dropped when no target package has one of the host roles
        // GetHostTypesOfUi lists for it; a null list counts as no match because of the == true
        // comparison.
        if (PackageTypes.IsUiProject(referencePackage.Role) && !targetModulePackages.Any(x =>
                PackageTypes.GetHostTypesOfUi(referencePackage.Role)?.Contains(x.Role) == true
            ))
        {
            return new List<PackageInfo>();
        }

        // This check reads the first package's .csproj; when the target is a single package, that
        // is the same file the check above read.
        if (referencePackage.Role == PackageRoleTypes.LibEf)
        {
            if (!DoesKeywordExistInTargetPackageCsproj(
                    targetModulePackages.First(),
                    "EntityFrameworkCore"))
            {
                return new List<PackageInfo>();
            }
        }
        else if (referencePackage.Role == PackageRoleTypes.LibMongodb)
        {
            if (!DoesKeywordExistInTargetPackageCsproj(
                    targetModulePackages.First(),
                    "MongoDB"))
            {
                return new List<PackageInfo>();
            }
        }

        // HTTP API client packages are not added to a plain non-layered target; any other
        // remaining package goes to every target package.
        if (referencePackage.Role == PackageRoleTypes.LibHttpApiClient)
        {
            return new List<PackageInfo>();
        }
        
        return targetModulePackages;
    }
    
    /// <summary>
    /// Targets here match IsNonLayeredBlazorWasmArchitecture: one Blazor WebAssembly library, one
    /// domain-shared library and one HTTP API host. Auth goes to the host; client-side packages go
    /// to the WebAssembly library; application contracts go to domain-shared; domain-shared itself
    /// is skipped; everything else lands on the host.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForNonLayeredBlazorWasmArchitecture(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage)
    {
        if (referencePackage.Role == PackageRoleTypes.LibAuth)
        {
            return targetModulePackages
                    .Where(x => x.Role == PackageRoleTypes.HostHttpApi)
                    .ToList();
        }
       
        // This runs before the next branch, so among UI roles only the WebAssembly library gets
        // past it; an MVC UI library, for example, returns empty.
        if (PackageTypes.IsUiProject(referencePackage.Role) && referencePackage.Role != PackageRoleTypes.LibBlazorWasm)
        {
            return new List<PackageInfo>();
        }
        
        if (referencePackage.Role is (PackageRoleTypes.LibBlazorWasm or PackageRoleTypes.LibHttpApiClient))
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibBlazorWasm)
                .ToList();
        }
        
        if (referencePackage.Role ==PackageRoleTypes.LibApplicationContracts)
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibDomainShared)
                .ToList();
        }
        
        if (referencePackage.Role == PackageRoleTypes.LibDomainShared)
        {
            return new List<PackageInfo>();
        }

        return targetModulePackages
            .Where(p => p.Role == PackageRoleTypes.HostHttpApi)
            .ToList();
    }
    
    /// <summary>
    /// Same mapping as the WebAssembly variant, but with no auth or UI filter, and the fallback is
    /// the Blazor Server host. A target matching IsNonLayeredBlazorWebAppArchitecture holds a
    /// WebAssembly library, a Blazor Server host and an HTTP API host, so both domain-shared
    /// filters below return empty lists for it.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForNonLayeredBlazorWebAppArchitecture(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage)
    {
        if (referencePackage.Role is (PackageRoleTypes.LibBlazorWasm or PackageRoleTypes.LibHttpApiClient))
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibBlazorWasm)
                .ToList();
        }
        
        if (referencePackage.Role ==PackageRoleTypes.LibApplicationContracts)
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibDomainShared)
                .ToList();
        }
        
        if (referencePackage.Role == PackageRoleTypes.LibDomainShared)
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibDomainShared)
                .ToList();
        }

        return targetModulePackages
            .Where(p => p.Role == PackageRoleTypes.HostBlazorServer)
            .ToList();
    }

    /// <summary>
    /// Only application contracts are placed, and only into the target's own application contracts
    /// package; a reference HttpApi package, for example, returns empty.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForMicroserviceServiceArchitecture(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage)
    {
        if (referencePackage.Role == PackageRoleTypes.LibApplicationContracts)
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibApplicationContracts)
                .ToList();
        }

        return new List<PackageInfo>(); 
    }
    
    /// <summary>
    /// A standard-module target only links its application package to the reference contracts. For
    /// any other target shape, UI libraries go to their hosts, application goes to domain and
    /// contracts go to domain-shared. Each of these falls back to the target package with the
    /// reference's own role when the preferred one is absent.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForStandardModuleArchitecture(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage,
        TemplateType targetModuleTemplateType)
    {
        if (targetModuleTemplateType == TemplateType.StandardModule)
        {
            if (referencePackage.Role == PackageRoleTypes.LibApplicationContracts)
            {
                return targetModulePackages
                    .Where(p => p.Role == PackageRoleTypes.LibApplication)
                    .ToList();
            }
            return new List<PackageInfo>(); 
        }
        
        if (PackageTypes.IsUiProject(referencePackage.Role))
        {
            var targetHostTypes = PackageTypes.GetHostTypesOfUi(referencePackage.Role);
            if (targetHostTypes == null)
            {
                return new List<PackageInfo>();
            }
            
            var uiPackages = targetModulePackages
                .Where(p => targetHostTypes.Contains(p.Role))
                .ToList();
            
            // Example: when no target package has one of the UI library's host roles, the library
            // goes beside the target's package of the same UI role.
            return uiPackages.Any() ? uiPackages : targetModulePackages
                .Where(p => p.Role == referencePackage.Role)
                .ToList();
        }
        
        if (referencePackage.Role == PackageRoleTypes.LibApplication) 
        {
            var domain = targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibDomain)
                .ToList();
            
            // An application package goes into the target's domain package, or into its
            // application package when it has no domain package.
            return domain.Any() ? domain : targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibApplication)
                .ToList();
        }
        
        if (referencePackage.Role == PackageRoleTypes.LibApplicationContracts) 
        {
            var domainShared = targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibDomainShared)
                .ToList();    
            
            return domainShared.Any() ? domainShared : targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.LibApplicationContracts)
                .ToList();
        }
        
        return new List<PackageInfo>(); 
    }
    
    /// <summary>
    /// Packages whose name starts with Volo.Abp.Account.Pro. skip every rule below. SignalR prefers
    /// HTTP API hosts; auth goes to the hosts GetHostTypesOfUi lists; UI libraries go to their host
    /// types; anything else pairs with the target package of the same role.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForLayeredArchitecture(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage)
    {
        //Special rule for Account module
        if (referencePackage.Name.StartsWith("Volo.Abp.Account.Pro."))
        {
            return GetTargetPackagesForAccountModule(targetModulePackages, referencePackage);
        }
        
        if (referencePackage.Role == PackageRoleTypes.LibSignalR)
        {
            var httpApiHosts = targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.HostHttpApi)
                .ToList();
            
            // HTTP API hosts win outright, so a target that has both an HTTP API host and an MVC
            // host gets the library only in the API host.
            if (httpApiHosts.Any())
            {
                return httpApiHosts;
            }

            return targetModulePackages
                .Where(p => p.Role is PackageRoleTypes.HostBlazorServer or PackageRoleTypes.HostMvc)
                .ToList();
        }
        
        if (referencePackage.Role == PackageRoleTypes.LibAuth)
        {
            // Host types are looked up for the literal role name. A null answer and an answer that
            // matches no target package both lead to the fixed three-host fallback below.
            var targetHostTypes = PackageTypes.GetHostTypesOfUi("lib.auth");
            var uiPackages = targetHostTypes != null
                ? targetModulePackages
                    .Where(p => targetHostTypes.Contains(p.Role))
                    .ToList()
                : new List<PackageInfo>();

            if (!uiPackages.Any())
            {
                uiPackages = targetModulePackages.Where(
                        p => p.Role == PackageRoleTypes.HostMvc ||
                             p.Role == PackageRoleTypes.HostBlazorServer ||
                             p.Role == PackageRoleTypes.HostHttpApi)
                    .ToList();
            }

            return uiPackages;
        }

        if (PackageTypes.IsUiProject(referencePackage.Role))
        {
            var targetHostTypes = PackageTypes.GetHostTypesOfUi(referencePackage.Role);
            if (targetHostTypes == null)
            {
                return new List<PackageInfo>();
            }

            return targetModulePackages
                .Where(
                    p => targetHostTypes.Contains(p.Role)
                )
                .ToList();
        }

        // Default same-role pairing: a reference Domain package lands in the target's Domain
        // package, and a role the target lacks yields an empty list.
        return targetModulePackages
            .Where(
                p => p.Role == referencePackage.Role
            )
            .ToList();
    }
    
    /// <summary>
    /// hasTieredAdmin is true when the target has a HostAuth package, and several rules below
    /// depend on it. Checks run in order and the first match returns, so a name matched early never
    /// reaches the role-based rules.
    /// </summary>
    private List<PackageInfo> GetTargetPackagesForAccountModule(
        List<PackageInfo> targetModulePackages,
        PackageInfo referencePackage)
    {
        var hasTieredAdmin = targetModulePackages.Any(x=> x.Role == PackageRoleTypes.HostAuth);
        
        // These three public packages are not installed into any target package.
        if (referencePackage.Name is "Volo.Abp.Account.Pro.Public.Web" or  "Volo.Abp.Account.Pro.Public.Web.Impersonation" or "Volo.Abp.Account.Pro.Public.Blazor.Shared")
        {
            return new List<PackageInfo>();
        }

        // With an auth host present, the shared web package goes only to MVC hosts; without one,
        // it falls through to the role rules.
        if (referencePackage.Name == "Volo.Abp.Account.Pro.Public.Web.Shared" && hasTieredAdmin)
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.HostMvc)
                .ToList();
        }
        
        // Only this name test ignores case. Without an auth host, the OpenIddict package goes to
        // every host except Blazor WebAssembly hosts; with one, it falls through.
        if (referencePackage.Name.Equals("Volo.Abp.Account.Pro.Public.Web.OpenIddict", StringComparison.OrdinalIgnoreCase) && !hasTieredAdmin)
        {
            return targetModulePackages
                .Where(p => PackageTypes.IsHostProject(p.Role) && p.Role != PackageRoleTypes.HostBlazorWasm)
                .ToList();
        }
        
        if (referencePackage.Name == "Volo.Abp.Account.Pro.Admin.Web")
        {
            return targetModulePackages
                .Where(p => p.Role == PackageRoleTypes.HostMvc)
                .ToList();
        }

        if (PackageTypes.IsUiProject(referencePackage.Role))
        {
            var targetHostTypes = PackageTypes.GetHostTypesOfUi(referencePackage.Role);
            if (targetHostTypes == null)
            {
                return new List<PackageInfo>();
            }
            
            return targetModulePackages
                .Where(
                    p => targetHostTypes.Contains(p.Role)
                )
                .ToList();
        }
        
        var uiPackages = targetModulePackages
            .Where(
                p => p.Role == referencePackage.Role
            )
            .ToList();
        
        // Example: a package named Volo.Abp.Account.Pro.Public.Application with role
        // LibApplication goes to the target's application packages plus every HostAuth package
        // when an auth host exists. Without an auth host, it goes only to the application
        // packages.
        if (referencePackage.Role is (PackageRoleTypes.LibApplication or PackageRoleTypes.LibHttpApi) && hasTieredAdmin && referencePackage.Name.Contains(".Public."))
        {
            uiPackages.AddRange(
                targetModulePackages
                    .Where(
                        p => p.Role ==PackageRoleTypes.HostAuth
                    )
            );
        }
        return uiPackages;
    }

    /// <summary>
    /// Accepts three shapes: a single host project, the three-package Blazor WebAssembly layout and
    /// the three-package Blazor Web App layout.
    /// </summary>
    protected bool IsNonLayeredArchitecture(List<PackageInfo> targetModulePackages )
    {
        if (targetModulePackages.Count == 1 &&
            PackageTypes.IsHostProject(targetModulePackages.First().Role))
        {
            return true;
        }

        if (IsNonLayeredBlazorWasmArchitecture(targetModulePackages))
        { 
            return true;
        }
        
        if (IsNonLayeredBlazorWebAppArchitecture(targetModulePackages))
        { 
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Drops a trailing .abppkg and appends .csproj, e.g. src/Foo.Web/Foo.Web.abppkg becomes
    /// src/Foo.Web/Foo.Web.csproj. A missing file counts as no match. The search is a
    /// case-sensitive substring test over the whole file, so the keyword also matches inside longer
    /// package names or comments.
    /// </summary>
    private bool DoesKeywordExistInTargetPackageCsproj(PackageInfo package, string keyword)
    {
        var projectFilePath = package.Path.RemovePostFix(".abppkg") + ".csproj";
        if (!FileSystem.File.Exists(projectFilePath))
        {
            return false;
        }
        
        var content = FileSystem.File.ReadAllText(projectFilePath);
        return content.Contains(keyword);
    }

    /// <summary>
    /// Unlike GetTargetModuleType, this does not detect non-layered shapes, so a reference module
    /// is only ever MicroserviceService, StandardModule or Unknown. Both tests run, and the later
    /// one wins if both match.
    /// </summary>
    protected TemplateType GetReferenceModuleType(List<PackageInfo> packages)
    {
        var moduleType = TemplateType.Unknown;
        
        if (IsMicroserviceServiceArchitecture(packages))
        {
            moduleType = TemplateType.MicroserviceService; 
        }          
        
        if (IsStandardModuleArchitecture(packages))
        {
            moduleType = TemplateType.StandardModule; 
        }

        return moduleType;
    }
    
    /// <summary>
    /// Order matters. The microservice shape is tested first, then the standard module shape, then
    /// the non-layered shape. A lone host project is reported as NoLayers, so GetTargetPackages
    /// routes it through the non-layered branches.
    /// </summary>
    protected TemplateType GetTargetModuleType(List<PackageInfo> packages)
    {
        var moduleType = TemplateType.Unknown;

        if (IsMicroserviceServiceArchitecture(packages))
        {
            moduleType = TemplateType.MicroserviceService; 
        }          
        else if (IsStandardModuleArchitecture(packages))
        {
            moduleType = TemplateType.StandardModule; 
        }          
        else if (IsNonLayeredArchitecture(packages))
        {
            // Repeats the sub-tests of IsNonLayeredArchitecture, in the same order, to tell which
            // non-layered variant matched.
            if (packages.Count == 1 && PackageTypes.IsHostProject(packages.First().Role))
            {
                moduleType = TemplateType.NoLayers; 
            }          
            else if (IsNonLayeredBlazorWasmArchitecture(packages))
            {
                moduleType = TemplateType.NoLayersBlazorWasm;
            }          
            else if (IsNonLayeredBlazorWebAppArchitecture(packages)) 
            {
                moduleType = TemplateType.NoLayersBlazorWebApp; 
            }           
        }

        return moduleType;
    }
    
    /// <summary>
    /// All three roles must appear among exactly three packages, so each appears once; adding a
    /// test project makes the count four and the shape no longer matches.
    /// </summary>
    protected bool IsNonLayeredBlazorWasmArchitecture(List<PackageInfo> packages)
    {
        if (packages.Count == 3)
        {
            if (packages.Any(x=> x.Role ==PackageRoleTypes.LibBlazorWasm))
            { 
                if (packages.Any(x=> x.Role ==  PackageRoleTypes.LibDomainShared))
                { 
                    if (packages.Any(x=> x.Role ==  PackageRoleTypes.HostHttpApi))
                    { 
                        return true; 
                    }
                }
            }
        }
        return false; 
    }
    
    /// <summary>
    /// Same count rule as the WebAssembly test: one WebAssembly library, one Blazor Server host and
    /// one HTTP API host.
    /// </summary>
    protected bool IsNonLayeredBlazorWebAppArchitecture(List<PackageInfo> packages)
    {
        if (packages.Count == 3)
        {
            if (packages.Any(x=> x.Role ==PackageRoleTypes.LibBlazorWasm))
            { 
                if (packages.Any(x=> x.Role ==  PackageRoleTypes.HostBlazorServer))
                { 
                    if (packages.Any(x=> x.Role ==  PackageRoleTypes.HostHttpApi))
                    { 
                        return true; 
                    }
                }
            }
        }
        return false; 
    }
    
    /// <summary>
    /// Two shapes are accepted: an HTTP API host plus application contracts, optionally with a
    /// third package that is a test or plain C# library. Three packages whose third member has any
    /// other role do not match.
    /// </summary>
    protected bool IsMicroserviceServiceArchitecture(List<PackageInfo> packages)
    {
        if (packages.Count == 3)
        {
            if (packages.Any(x=> x.Role ==  PackageRoleTypes.HostHttpApi))
            { 
                if (packages.Any(x=> x.Role ==   PackageRoleTypes.LibApplicationContracts))
                { 
                    if (packages.Any(x=> x.Role is PackageRoleTypes.LibTest or PackageRoleTypes.CsharpLibrary))
                    { 
                        return true; 
                    }
                }
            }
        }
        
        if (packages.Count == 2)
        {
            if (packages.Any(x=> x.Role ==  PackageRoleTypes.HostHttpApi))
            { 
                if (packages.Any(x=> x.Role ==   PackageRoleTypes.LibApplicationContracts))
                { 
                    return true; 
                }
            }
        }

        return false; 
    }
    
    /// <summary>
    /// Example: application, contracts, domain and domain-shared libraries (four packages) match;
    /// adding any host project, or growing to six packages, does not.
    /// </summary>
    protected bool IsStandardModuleArchitecture(List<PackageInfo> packages)
    {
        if (packages.Count < 2 || packages.Count > 5)
        {
            return false;
        }
        
        var hasApplication = packages.Any(x=> x.Role ==   PackageRoleTypes.LibApplication);
        var hasApplicationContracts = packages.Any(x=> x.Role ==   PackageRoleTypes.LibApplicationContracts);
        var hasHost = packages.Any(x=> PackageTypes.IsHostProject(x.Role));
        
        return hasApplication && hasApplicationContracts && !hasHost;
    }

    /// <summary>
    /// An Unknown reference type skips the microservice and standard-module branches of
    /// GetTargetPackages. An Unknown target skips the non-layered branch.
    /// </summary>
    protected enum TemplateType
    {
        Unknown = 0,
        NoLayers = 1,
        NoLayersBlazorWasm = 2,
        NoLayersBlazorWebApp = 3,
        MicroserviceService = 4,
        StandardModule = 5
    }
}
