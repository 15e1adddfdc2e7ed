/*
 * Runs the Studio CLI: it parses the arguments, runs the license and extension checks plus a
 * once-a-day version check, then runs one command, an interactive prompt loop or a batch file.
 * Every route ends in RunInternalAsync, which swaps help flags for the help command and runs the
 * selected command in its own service scope. Arguments ending in --old skip all of this and go to
 * the old CLI runner. Usage and authorization errors print as short lines, while other errors are
 * printed and rethrown from a single run but only printed inside the prompt loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.Authorization;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Commands;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Cli.OldCli;
using Volo.Abp.Studio.Cli.Version;
using Volo.Abp.Studio.Extensions;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Cli;

public class StudioCliService : ITransientDependency
{
    /// <summary>
    /// Parsed command names that skip the extension download check.
    /// </summary>
    private static readonly HashSet<string> AvoidableExtensionsCheckCommands =
        new(["login", "logout", "login-info", "clean", "generate-proxy", "remove-proxy", "check-extensions"]);

    /// <summary>
    /// Command names that skip the license check; the two sets differ, so logout skips only the
    /// extension check and help skips only the license check.
    /// </summary>
    private static readonly HashSet<string> AvoidableLicenseCheckCommands =
        new(["login", "login-info", "clean", "install-libs", "help"]);

    /// <summary>
    /// Starts as the no-op logger assigned in the constructor; the public setter lets a real logger
    /// replace it.
    /// </summary>
    public ILogger<StudioCliService> Logger { get; set; }
    protected virtual ICommandLineArgumentParser CommandLineArgumentParser { get; }
    protected virtual ICommandSelector CommandSelector { get; }
    protected virtual IServiceScopeFactory ServiceScopeFactory { get; }
    protected virtual StudioCliVersionService CliVersionService { get; }
    protected virtual NugetExtensionManager NugetExtensionManager { get; }
    protected virtual IExceptionToErrorInfoConverter ExceptionToErrorInfoConverter { get; }
    protected virtual IServiceProvider ServiceProvider { get; }
    protected virtual IFileSystem FileSystem { get; }

    private readonly OldCliRunner _oldCliRunner;

    public StudioCliService(
        ICommandLineArgumentParser commandLineArgumentParser,
        ICommandSelector commandSelector,
        IServiceScopeFactory serviceScopeFactory,
        StudioCliVersionService cliVersionService,
        NugetExtensionManager nugetExtensionManager,
        IExceptionToErrorInfoConverter exceptionToErrorInfoConverter,
        OldCliRunner oldCliRunner,
        IServiceProvider serviceProvider, IFileSystem fileSystem)
    {
        _oldCliRunner = oldCliRunner;
        CommandLineArgumentParser = commandLineArgumentParser;
        CommandSelector = commandSelector;
        ServiceScopeFactory = serviceScopeFactory;
        CliVersionService = cliVersionService;
        NugetExtensionManager = nugetExtensionManager;
        ExceptionToErrorInfoConverter = exceptionToErrorInfoConverter;
        ServiceProvider = serviceProvider;
        FileSystem = fileSystem;

        Logger = NullLogger<StudioCliService>.Instance;
    }

    public async Task RunAsync(string[] args)
    {
        // This path needs more than one argument with the last exactly --old: ["new","--old"] goes
        // to the old runner with --old still included, while ["--old"] alone is parsed normally.
        if (CheckOldCliArgument(args))
        {
            await _oldCliRunner.RunAsync(args);
            return;
        }

        var commandLineArgs = CommandLineArgumentParser.Parse(args);

        try
        {
            // The checks run before prompt and batch too, so they happen once per process start,
            // not once per prompt or batch line.
            await CheckPreRequirementsAsync(commandLineArgs);

            if (commandLineArgs.IsCommand("prompt"))
            {
               await RunPromptAsync();
               return;
            }

            if (commandLineArgs.IsCommand("batch"))
            {
                await RunBatchAsync(commandLineArgs);
                return;
            }

            await RunInternalAsync(commandLineArgs);
        }
        catch (Exception ex) when (ex is CliUsageException or AbpAuthorizationException)
        {
            AnsiConsole.MarkupLine($"[bold OrangeRed1]:locked: {Markup.Escape(ex.Message)}[/]");
        }
        catch (BusinessException exception)
        {
            Logger.LogError(ExceptionToErrorInfoConverter.Convert(exception).Message);
            AnsiConsole.WriteException(exception);
        }
        catch (Exception exception)
        {
            AnsiConsole.WriteException(exception);
            throw;
        }
    }

    protected virtual bool CheckOldCliArgument(string[] args)
    {
        return args.Length > 1 && args.Last() == "--old";
    }

    protected virtual async Task CheckPreRequirementsAsync(CommandLineArgs commandLineArgs)
    {
        // The license and extension checks run concurrently on the thread pool and are awaited
        // together, so a failure in either surfaces only after all started checks finish.
        var tasks = new List<Task>
        {
            Task.Run(() => CheckLicenseAsync(commandLineArgs)),
            Task.Run(() => CheckExtensionsAsync(commandLineArgs))
        };
        
        // The version check is added only when today's marker is absent. Testing for it also
        // writes the marker, so a later run on the same day skips the check even if this one
        // fails.
        if (!await IsPreRequirementsCheckedAsync())
        {
            tasks.Add(Task.Run(() => CheckCliVersionAsync(commandLineArgs)));
        }
        
        await Task.WhenAll(tasks);
    }
    
    /// <summary>
    /// Check if the pre-requirements are checked today to avoid multiple checks in the same day if the command is executed multiple times
    /// </summary>
    protected virtual async Task<bool> IsPreRequirementsCheckedAsync()
    {
        var tempPath = FileSystem.Path.Combine(
            FileSystem.Path.GetTempPath(),
            "studio-cli-cache.tmp"
        );

        if (FileSystem.File.Exists(tempPath))
        {
            try
            {
                // The stored text is parsed with the current culture, matching how it is written
                // below; read or parse failures fall through to rewriting the file.
                if (DateTime.TryParse(await FileSystem.File.ReadAllTextAsync(tempPath), out var dateTime))
                {
                    // Only the local calendar date matters, so a stamp from 23:59 yesterday counts
                    // as unchecked at 00:01 today.
                    if (dateTime.Date == DateTime.Now.Date)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        await FileSystem.File.WriteAllTextAsync(tempPath, DateTime.Now.ToString(CultureInfo.CurrentCulture));

        return false;
    }

    protected virtual async Task CheckCliVersionAsync(CommandLineArgs commandLineArgs)
    {
        // Either the long or the short option skips the check; any failure is printed and
        // swallowed, so it does not stop the command.
        if (commandLineArgs.Options.ContainsKey("skip-cli-version-check") || commandLineArgs.Options.ContainsKey("scvc"))
        {
            return;
        }

        try
        {
            await CliVersionService.CheckNewVersionAsync();
        }
        catch (Exception e)
        {
            AnsiConsole.MarkupLine($"[bold white]:cross_mark: CLI version check skipped because unexpected error. Exception message: {e.Message} [/]");
        }
    }

    protected virtual async Task CheckExtensionsAsync(CommandLineArgs commandLineArgs)
    {
        // Skipped by either option or by a command in the exempt set.
        if (commandLineArgs.Options.ContainsKey("skip-extension-version-check") || commandLineArgs.Options.ContainsKey("sevc") ||
            AvoidableExtensionsCheckCommands.Contains(commandLineArgs.Command))
        {
            return;
        }

        var hasExtension = await AnsiConsole
            .Status()
            .Spinner(Spectre.Console.Spinner.Known.Clock)
            .StartAsync("Checking extensions...", async ctx =>
            {
                FrozenSet<StudioExtensionInfo>? downloadedExtensions = null;
                try
                {
                    // Download errors are reported and treated as no new extensions.
                    downloadedExtensions = await NugetExtensionManager.DownloadAsync();
                }
                catch (Exception e)
                {
                    AnsiConsole.MarkupLine($"[bold white]:cross_mark: Extensions check skipped because unexpected error. Exception message: {e.Message} [/]");
                }

                // A null or empty result means nothing changed, so the command goes on in this
                // process.
                if(downloadedExtensions == null || downloadedExtensions.Count == 0)
                {
                    return false;
                }

                var names = downloadedExtensions.Select(x => x.Name).JoinAsString(", ");
                AnsiConsole.MarkupLine($"[bold white]:puzzle_piece: Extensions downloaded: {names}[/]");

                return true;
            });
        
        if(hasExtension)
        {
            // Index 0 of the process arguments is the program itself, so [1..] replays what the
            // user typed; abp new Acme starts a new abp process with new Acme.
            AnsiConsole.MarkupLine($"[bold white]:bicycle: The CLI is restarting to apply the changes with arguments: [/][bold yellow]{Environment.GetCommandLineArgs()[1..].JoinAsString(" ")}[/]");

            Process.Start("abp", Environment.GetCommandLineArgs()[1..]);
            // Exit ends this process at once, including the other checks still running in
            // parallel, so only the restarted process runs the command.
            Environment.Exit(0);
        }
    }
    
    private async Task CheckLicenseAsync(CommandLineArgs commandLineArgs)
    {
        if (AvoidableLicenseCheckCommands.Contains(commandLineArgs.Command))
        {
            return;
        }

        // Resolved from the root provider at call time; any exception from CheckAsync propagates
        // through the prerequisite tasks to the handlers in RunAsync.
        var licensing = ServiceProvider.GetRequiredService<StudioModelHandler>();
        await licensing.CheckAsync();
    }

    protected virtual async Task RunPromptAsync()
    {
        var commandLineText = GetCommandLineText();
        // The loop ends when input runs out and ReadLine returns null, or when a line read after a
        // command is exit in any casing.
        while (commandLineText != null)
        {
            try
            {
                // Splits on single spaces and drops empty pieces, so repeated spaces do no harm;
                // batch runs a file, and every other line goes to normal command selection.
                var commandLineArgs = CommandLineArgumentParser.Parse((commandLineText!).Split(" ").Where(x => !x.IsNullOrWhiteSpace()).ToArray());
                if (commandLineArgs.IsCommand("batch"))
                {
                    await RunBatchAsync(commandLineArgs);
                }
                else
                {
                    await RunInternalAsync(commandLineArgs);
                }
            }
            catch (Exception ex) when (ex is CliUsageException or AbpAuthorizationException)
            {
                AnsiConsole.MarkupLine($"[bold OrangeRed1]:locked: {Markup.Escape(ex.Message)}[/]");
            }
            catch (BusinessException businessException)
            {
                Logger.LogError(ExceptionToErrorInfoConverter.Convert(businessException).Message);
                AnsiConsole.WriteException(businessException);
            }
            catch (Exception exception)
            {
                AnsiConsole.WriteException(exception);
            }

            commandLineText = GetCommandLineText();
            var command = commandLineText?.ToLower();
            if (command == "exit")
            {
                break;
            }
        }
    }

    protected virtual async Task RunBatchAsync(CommandLineArgs commandLineArgs)
    {
        var file = commandLineArgs.Target;

        if (file.IsNullOrWhiteSpace())
        {
            throw new CliUsageException(
                "Must provide a file name/path that contains a list of commands" + Environment.NewLine + Environment.NewLine +
                "Example:   abp batch commands.txt"
            );
        }

        // A relative name is resolved against the working directory, and Path.Combine returns an
        // absolute path unchanged.
        var lines = File.ReadAllLines(Path.Combine(Directory.GetCurrentDirectory(), file));

        foreach (var line in lines)
        {
            var batchCommandLine = line;

            if (batchCommandLine.IsNullOrWhiteSpace() || batchCommandLine.StartsWith("#"))
            {
                //Skip empty lines and comments
                continue;
            }

            // Text from the first # onwards is dropped, so new Acme # demo runs as new Acme with a
            // trailing space.
            if (batchCommandLine.Contains('#')) //comment
            {
                batchCommandLine = batchCommandLine.Substring(0, batchCommandLine.IndexOf('#'));
            }

            // Each line runs to completion before the next, and an exception stops the rest of the
            // file.
            var batchCommandLineArgs = CommandLineArgumentParser.Parse(batchCommandLine);
            await RunInternalAsync(batchCommandLineArgs);
        }
    }

    protected virtual async Task RunInternalAsync(CommandLineArgs commandLineArgs)
    {
        CheckHelpOption(ref commandLineArgs);

        var commandType = CommandSelector.Select(commandLineArgs);

        // Each command gets a fresh scope, so its scoped services are disposed once it finishes.
        using (var scope = ServiceScopeFactory.CreateScope())
        {
            var command = (IConsoleCommand)scope.ServiceProvider.GetRequiredService(commandType);
            EnsureCliRootPathCreatedInLoginCommand(command);
            await command.ExecuteAsync(commandLineArgs);
        }
    }

    protected virtual void CheckHelpOption(ref CommandLineArgs commandLineArgs)
    {
        // Either the help or the h option turns the call into a help command built with the
        // original command name. All other options and the target are dropped, so new Acme --help
        // becomes help with new.
        if (!commandLineArgs.Options.ContainsKey("help") &&
            !commandLineArgs.Options.ContainsKey("h"))
        {
            return;
        }

        commandLineArgs = new CommandLineArgs("help", commandLineArgs.Command);
    }

    private static void EnsureCliRootPathCreatedInLoginCommand(IConsoleCommand command)
    {
        // Only for login commands, the CLI root folder is created first when it does not exist
        // yet.
        if (command is LoginCommand && !Directory.Exists(CliPaths.Root))
        {
            Directory.CreateDirectory(CliPaths.Root);
        }
    }

    /// <summary>
    /// Prints the prompt and waits for one line; it returns null at end of input, which ends the
    /// prompt loop.
    /// </summary>
    internal static string? GetCommandLineText()
    {
        Console.WriteLine("Enter the command to execute or `exit` to exit the prompt model");
        Console.Write("> ");
        return Console.ReadLine();
    }
}
