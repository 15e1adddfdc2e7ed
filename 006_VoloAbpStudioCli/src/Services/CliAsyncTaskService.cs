/*
 * Runs each AsyncTask under a Spectre.Console spinner labelled with the task's Definition. While
 * the task runs, the task and its status context are published through
 * CliTaskStatusUpdater.CurrentContext so that status updates appear on the spinner. A failing task
 * is reported and its exception printed but not rethrown, so the caller continues. The options
 * after asyncTask are not used.
 */
using System;
using System.Threading.Tasks;
using CliWrap;
using Spectre.Console;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Cli.Services;

public class CliAsyncTaskService : IAsyncTaskService, ITransientDependency
{
    public async Task AddTaskAsync(AsyncTask asyncTask, string? info = null, Guid? taskModelId = null, bool isGlobal = false, bool executeImmediately = false, bool blocksSolutionRunner = false, bool blockSolutionExplorer = false)
    {
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Point)
            .SpinnerStyle(Style.Parse("LightSlateBlue"))
            .StartAsync(asyncTask.Definition, async ctx =>
            {
                CliTaskStatusUpdater.CurrentContext = (asyncTask, ctx);
                try
                {
                    await asyncTask.Task();
                    AnsiConsole.MarkupLine($"[bold white]:check_mark_button: {asyncTask.Definition}[/]");
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine($"[bold white]:firecracker: {asyncTask.Definition} step skipped because of the exception.[/]");
                    AnsiConsole.WriteException(ex);
                }
                finally
                {
                    // Cleared in finally so that updates arriving after the task ends are ignored
                    // rather than written to a finished spinner.
                    CliTaskStatusUpdater.CurrentContext = null;
                }
            });
    }
}
