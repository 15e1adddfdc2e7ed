using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Extensions;

namespace Volo.Abp.Studio.Cli;

/// <summary>
/// Builds the application from the CLI core module, with the CLI parts of the installed extensions,
/// and hands the arguments to StudioCliService.
/// </summary>
public class Program
{
    public static async Task Main(string[] args)
    {
        using var application = await CreateApplicationAsync();

        try
        {
            await application.ServiceProvider.GetRequiredService<StudioCliService>().RunAsync(args);
        }
        catch (Exception)
        {
            // StudioCliService has already printed the error; the process only ends with a failure.
            Environment.ExitCode = 1;
        }
    }

    public static async Task<IAbpApplication> CreateApplicationAsync()
    {
        var application = await AbpApplicationFactory.CreateAsync<AbpStudioCliCoreModule>(options =>
        {
            options.UseAutofac();
            options.LoadAbpStudioExtensions(StudioExtensionApplicationType.CLI);
        });

        await application.InitializeAsync();

        return application;
    }
}
