/*
 * Builds a package by running dotnet new in a fresh project folder instead of rendering a
 * template. It then registers the project with the solution and the module and returns the stored
 * package.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class CsharpTemplatePackageBuilder : PackageBuilderBase
{
    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        var package = await CreatePackageAsync(context);
        return new List<PackageInfo> { package };
    }

    private async Task<PackageInfo> CreatePackageAsync(PackageBuilderContext context)
    {
        // The new folder sits beside context.Directory: /src/Acme.Web with the name Acme.Core
        // gives /src/Acme.Core.
        var projectDirectory = FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(context.Directory),
            context.Name);

        CreateProjectDirectory(projectDirectory);

        CmdHelper.RunCmd($"dotnet new {PackageTypes.GetDotnetTemplateName(context.TemplateName)} -lang c#", projectDirectory);

        // dotnet new without a name option names the project after its output folder, so the
        // csproj is expected at {Name}.csproj.
        var projectPath = FileSystem.Path.Combine(projectDirectory, $"{context.Name}.csproj");

        await AddProjectToDotnetSlnFileAsync(context.Module.Path, projectPath, context.Folder);

        var abpPackagePath = await CreateAbpPackageAsync(projectDirectory, context.Name, context.TemplateName);

        await ModuleFileManager.AddPackageAsync(context.Module.Path, abpPackagePath, context.Folder);

        return await PackageStore.GetAsync(abpPackagePath);
    }
}
