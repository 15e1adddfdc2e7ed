/*
 * Declares starting and stopping executables by path, and checking whether any are running.
 */
namespace Volo.Abp.Studio.Helpers.Executables;

public interface IExecutableRunner
{
    Task StartAsync(string path);

    Task StopAsync(string path);

    Task StopAllAsync();

    bool IsAnyRunning();
}
