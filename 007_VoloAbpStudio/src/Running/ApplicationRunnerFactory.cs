/*
 * Builds the ApplicationRunner subclass that matches an application's type string, wiring in
 * NetworkManager and IHttpClientFactory resolved from the service provider. Every runner it
 * creates is registered with ApplicationRunnerStock so that it can later be stopped in bulk.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Net.Http;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.NetworkInformation;
using Volo.Abp.Studio.RunProfiles;

namespace Volo.Abp.Studio.Running;

public class ApplicationRunnerFactory : ITransientDependency
{
    private readonly ApplicationRunnerStock _applicationRunnerStock;
    private readonly IServiceProvider _serviceProvider;

    public ILogger<ApplicationRunner> Logger { get; set; }

    public ApplicationRunnerFactory(
        ApplicationRunnerStock applicationRunnerStock,
        IServiceProvider serviceProvider)
    {
        _applicationRunnerStock = applicationRunnerStock;
        _serviceProvider = serviceProvider;

        // Defaults to a no-op logger; the settable property lets it be replaced after
        // construction, and each created runner receives this same logger.
        Logger = NullLogger<ApplicationRunner>.Instance;
    }

    public virtual ApplicationRunner CreateAsync(
        RunnableApplicationInfo application)
    {
        ApplicationRunner result;

        // Type matching is exact and case-sensitive, and any type other than these two throws
        // before anything is added to the stock.
        switch (application.Type)
        {
            case "dotnet-project":
                result = new DotnetProjectApplicationRunner(
                    application,
                    Logger,
                    _serviceProvider.GetRequiredService<NetworkManager>(),
                    _serviceProvider.GetRequiredService<IHttpClientFactory>()
                );
                break;
            case "cli":
                result = new CliApplicationRunner(
                    application,
                    Logger,
                    _serviceProvider.GetRequiredService<NetworkManager>(),
                    _serviceProvider.GetRequiredService<IHttpClientFactory>()
                );
                break;
            default:
                throw new AbpStudioException($"Unknown application type: {application.Type}");
        }

        // Each call adds a new entry, so creating a runner twice for the same application leaves
        // two tracked runners.
        _applicationRunnerStock.Add(result);

        return result;
    }
}
