/*
 * Console entry point template: it creates the ABP application from the root module on Autofac,
 * initializes it, then shuts it down.
 */
using Volo.Abp;

namespace {{ config.root_namespace }};

public class Program
{
    public static async Task Main(string[] args)
    {
        using var application = await AbpApplicationFactory.CreateAsync<{{ config.root_namespace }}Module>(options => options.UseAutofac());
        await application.InitializeAsync();
        await application.ShutdownAsync();
    }
}
