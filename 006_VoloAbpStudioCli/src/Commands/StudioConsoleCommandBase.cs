/*
 * Abstract base for the Studio console commands. Subclasses provide ExecuteAsync and GetUsageInfo,
 * and they receive a file system and a logger through settable properties. Instances are
 * registered as transient dependencies.
 */
using System.IO.Abstractions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Commands;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Limitations;

namespace Volo.Abp.Studio.Cli.Commands;

public abstract class StudioConsoleCommandBase : LimitedFeatureObject, IConsoleCommand, ITransientDependency
{
    public abstract Task ExecuteAsync(CommandLineArgs commandLineArgs);

    public abstract string GetUsageInfo();

    public IFileSystem FileSystem { get; set; } = null!;

    public ILogger<StudioConsoleCommandBase> Logger { get; set; } = null!;
}
