// Stands in for the command-line host's "install-libs" command (namespace Volo.Abp.Cli.Commands), which
// 007 runs as `abp install-libs` in a project folder (AbpCliManager): it hands the current folder to the
// plain IInstallLibsService.
using System.Text;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class InstallLibsCommand : IConsoleCommand, ITransientDependency
{
    private readonly IInstallLibsService _installLibsService;

    public InstallLibsCommand(IInstallLibsService installLibsService)
    {
        _installLibsService = installLibsService;
    }

    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        return _installLibsService.InstallLibsAsync(Directory.GetCurrentDirectory());
    }

    public string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("  abp install-libs");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Installs the client-side libraries of the projects in a folder.";
    }
}
