// Stands in for the command-line host's Progressive Web App step (namespace
// Volo.Abp.Cli.ProjectModification): runs Angular's own "ng add @angular/pwa" in the Angular
// project (the folder with angular.json) under the given folder.
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.ProjectModification;

public class AngularPwaSupportAdder : ITransientDependency
{
    private readonly ICmdHelper _cmdHelper;

    public AngularPwaSupportAdder(ICmdHelper cmdHelper)
    {
        _cmdHelper = cmdHelper;
    }

    public void AddPwaSupport(string rootDirectory)
    {
        var angularJson = Directory.GetFiles(rootDirectory, "angular.json", SearchOption.AllDirectories)
            .FirstOrDefault(p => !p.Contains(Path.DirectorySeparatorChar + "node_modules" + Path.DirectorySeparatorChar));
        if (angularJson == null)
        {
            return;
        }

        _cmdHelper.RunCmd("npx ng add @angular/pwa --skip-confirmation", Path.GetDirectoryName(angularJson));
    }
}
