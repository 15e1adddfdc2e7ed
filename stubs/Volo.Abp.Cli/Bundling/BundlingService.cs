// Stands in for the command-line host's bundling service (namespace Volo.Abp.Cli.Bundling). The
// host's bundler is not rebuilt: this plain stand-in says what it would bundle and changes nothing.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Bundling;

public interface IBundlingService
{
    Task BundleAsync(string directory, bool forceBuild, string projectType = "webassembly");
}

public class BundlingService : IBundlingService, ITransientDependency
{
    public Task BundleAsync(string directory, bool forceBuild, string projectType = "webassembly")
    {
        Console.WriteLine(
            $"bundle: would bundle the {projectType} project in '{directory}'{(forceBuild ? " after building it" : "")}; " +
            "the bundler of the command-line host is not available here, so nothing was changed.");

        return Task.CompletedTask;
    }
}

public class BundlingException : Exception
{
    public BundlingException(string message)
        : base(message)
    {
    }
}
