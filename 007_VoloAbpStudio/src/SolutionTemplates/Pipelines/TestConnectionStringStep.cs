/*
 * Tests whether the configured database connection string can connect, at most once per template
 * config. The check runs only when the config supplies a database provider, a management system
 * and a connection string, and only if ConnectionTested is not already set. ConnectionTested is
 * marked before the result is examined. On failure the step logs a localized warning and sets
 * ConnectionSucceeded to false instead of throwing.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Database;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class TestConnectionStringStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var configWithConnectionString = context.TemplateConfig as ITemplateConfigWithConnectionString;

        var templateWithDbms = context.TemplateConfig as ITemplateConfigWithDatabaseManagementSystem;
        var templateWithDatabaseProvider = context.TemplateConfig as ITemplateConfigWithDatabaseProvider;

        if (templateWithDatabaseProvider == null || templateWithDbms == null || configWithConnectionString == null)
        {
            return;
        }

        if (configWithConnectionString.ConnectionTested)
        {
            return;
        }

        // The result defaults to success, so providers other than "ef" and "mongodb" count as
        // passing without any test being run.
        var connectionTestOutput = new TestConnectionOutput(true, null, false, false, false);

        if (templateWithDatabaseProvider.DatabaseProvider == "ef")
        {
            // For EF, the tester is chosen by the management system name taken from the config.
            connectionTestOutput = await DbConnectionTesterFactory.Get(templateWithDbms.DatabaseManagementSystem)
                .TestConnectionAsync(
                    new TestConnectionInput(
                        configWithConnectionString.ConnectionString,
                        10
                    ));
        }
        else if (templateWithDatabaseProvider.DatabaseProvider == "mongodb")
        {
            connectionTestOutput = await MongoDbConnectionTester.TestConnectionAsync(
                new TestConnectionInput(
                    configWithConnectionString.ConnectionString,
                    10
                ));
        }

        // This flag is set whatever the outcome, so a later run of this step returns early instead
        // of testing again.
        configWithConnectionString.ConnectionTested = true;

        if (connectionTestOutput.ConnectionSuccess)
        {
            return;
        }

        var localizer =
            context.ServiceProvider.GetRequiredService<IStringLocalizer<AbpStudioResource>>();

        context.ServiceProvider.GetRequiredService<ILogger<TestConnectionStringStep>>()
            .LogWarning(
                localizer["TestConnectionFailedCli"]
                    .Value);

        // Only a failure writes ConnectionSucceeded; a successful test returns earlier and leaves
        // it as it was.
        configWithConnectionString.ConnectionSucceeded = false;
    }
}
