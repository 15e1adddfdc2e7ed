/*
 * Entity Framework Core package builder that completes context.Options before the base build. It
 * always ensures a connection string name. When migrations are requested, it also fills the
 * provider-specific package, module, builder-method and connection-string options chosen by the
 * dbms option.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class EntityFrameworkCorePackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/EntityFrameworkCore";

    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // Options are filled first because the base build runs afterwards with the same context.
        FillOptions(context);
        return await base.BuildAsync(context);
    }

    protected virtual void FillOptions(PackageBuilderContext context)
    {
        // A missing or whitespace-only name becomes Default, whether or not migrations are
        // included.
        if (!context.Options.TryGetValue("ConnectionStringName", out var connectionStringName) || connectionStringName.IsNullOrWhiteSpace())
        {
            context.Options["ConnectionStringName"] = "Default";
        }
        
        // Unless IncludeMigrations parses as true, no provider options are set and dbms is never
        // checked. bool.Parse throws on text other than true or false.
        if (!context.Options.TryGetValue("IncludeMigrations", out var includeMigrations) ||
            !bool.Parse(includeMigrations))
        {
            return;
        }

        // A blank ConnectionString counts as absent, so the provider default below replaces it. A
        // non-blank value is kept.
        var connectionString = context.Options.GetOrDefault("ConnectionString").IsNullOrWhiteSpace()
            ? null
            : context.Options.GetOrDefault("ConnectionString");

        // Matching is exact and case-sensitive. Each default embeds SolutionName.ProjectName:
        // sqlite with project Acme and no ConnectionString gives Data Source=Acme.db;.
        switch (context.Options.GetOrDefault("dbms"))
        {
            case "sqlserver":
                context.Options["EfCoreBuilderExtensionMethodName"] = "UseSqlServer";
                context.Options["EfCorePackageName"] = "Volo.Abp.EntityFrameworkCore.SqlServer";
                context.Options["EfCoreModuleName"] = "AbpEntityFrameworkCoreSqlServerModule";
                // In this regular interpolated string, the four-backslash escape stores two
                // backslash characters in the value.
                context.Options["ConnectionString"] = connectionString ?? $"Server=(LocalDb)\\\\MSSQLLocalDB;Database={context.SolutionName.ProjectName};Trusted_Connection=True;TrustServerCertificate=True";
                break;
            case "sqlite":
                context.Options["EfCoreBuilderExtensionMethodName"] = "UseSqlite";
                context.Options["EfCorePackageName"] = "Volo.Abp.EntityFrameworkCore.Sqlite";
                context.Options["EfCoreModuleName"] = "AbpEntityFrameworkCoreSqliteModule";
                context.Options["ConnectionString"] = connectionString ?? $"Data Source={context.SolutionName.ProjectName}.db;";
                break;
            // The oracle default uses the project name alone as the data source.
            case "oracle":
                context.Options["EfCoreBuilderExtensionMethodName"] = "UseOracle";
                context.Options["EfCorePackageName"] = "Volo.Abp.EntityFrameworkCore.Oracle";
                context.Options["EfCoreModuleName"] = "AbpEntityFrameworkCoreOracleModule";
                context.Options["ConnectionString"] = connectionString ?? $"Data Source={context.SolutionName.ProjectName};";
                break;
            // Shares the UseOracle builder method with the oracle case but points to a different
            // package and module.
            case "oracle-devart":
                context.Options["EfCoreBuilderExtensionMethodName"] = "UseOracle";
                context.Options["EfCorePackageName"] = "Volo.Abp.EntityFrameworkCore.Oracle.Devart";
                context.Options["EfCoreModuleName"] = "AbpEntityFrameworkCoreOracleDevartModule";
                context.Options["ConnectionString"] = connectionString ?? $"Data Source={context.SolutionName.ProjectName};";
                break;
            case "postgresql":
                context.Options["EfCoreBuilderExtensionMethodName"] = "UseNpgsql";
                context.Options["EfCorePackageName"] = "Volo.Abp.EntityFrameworkCore.PostgreSql";
                context.Options["EfCoreModuleName"] = "AbpEntityFrameworkCorePostgreSqlModule";
                context.Options["ConnectionString"] = connectionString ?? $"Host=localhost;Port=5432;Database={context.SolutionName.ProjectName};User ID=root;Password=myPassword;";
                break;
            case "mysql":
                context.Options["EfCoreBuilderExtensionMethodName"] = "UseMySQL";
                context.Options["EfCorePackageName"] = "Volo.Abp.EntityFrameworkCore.MySQL";
                context.Options["EfCoreModuleName"] = "AbpEntityFrameworkCoreMySQLModule";
                context.Options["ConnectionString"] = connectionString ?? $"Server=localhost;Port=3306;Database={context.SolutionName.ProjectName};Uid=root;Pwd=myPassword;";
                break;
            // Any other value, including a missing dbms, stops the build with an exception logged
            // at Information level.
            default:
                throw new AbpStudioException("AbpStudio:DbmsMustBeSpecified", logLevel: LogLevel.Information);
        }
    }
}
