/*
 * Builds and returns an ABP application for a set of types, picking the startup module when the
 * caller gives none. The factory uses Autofac with class interceptors turned off. The service
 * provider is built before the application is returned, but the method does not initialize it.
 * Creation failures are logged with the module name and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Autofac;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Modularity.PlugIns;

namespace Volo.Abp.Studio.Modules;

public class ApplicationManager
    : IApplicationManager, ITransientDependency
{
    private readonly ILogger<ApplicationManager> _logger;

    public ApplicationManager(ILogger<ApplicationManager> logger)
    {
        _logger = logger;
    }

    public IAbpApplication CreateApplication(
        IEnumerable<Type> types,
        string moduleName,
        Type? startupModuleType = null)
    {
        // Falls back to the first type that AbpModule.IsAbpModule accepts. If no type qualifies,
        // or the sequence is empty, the exception below carries the module name.
        startupModuleType ??= types.FirstOrDefault(AbpModule.IsAbpModule);
        if (startupModuleType == null)
        {
            throw new AbpStudioException(
                    "AbpStudio:AbpModuleTypeNotFoundInInstallerAssembly",
                    logLevel: LogLevel.Information
                )
                .WithData("ModuleName", moduleName);
        }

        try
        {
            var application = AbpApplicationFactory.Create(startupModuleType, options =>
            {
                options.Services.DisableAbpClassInterceptors();
                options.PlugInSources.AddTypes(typeof(AbpAutofacModule));
                options.UseAutofac();
            });

            application.CreateServiceProvider();

            return application;
        }
        catch (Exception ex)
        {
            _logger.LogError("Could not create application for the module: " + moduleName);
            _logger.LogException(ex);

            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }
}
