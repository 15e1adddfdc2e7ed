/*
 * Abstract root for template builders. Derived classes implement BuildAsync, which SolutionBuilder
 * calls after resolving the builder type from the service provider. Through ITransientDependency,
 * derived builders are picked up by ABP's conventional registration as transient services.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Cli.Commands;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Solution;
using Volo.Abp.TextTemplating.Scriban;
using Volo.Abp.Threading;
using Volo.Abp.VirtualFileSystem;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Localization;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates;

public abstract class TemplateSolutionBuilderBase : ITemplateSolutionBuilder, ITransientDependency
{
    /// <summary>
    /// Receives the whole context, including its configuration, and its string result is returned
    /// unchanged by SolutionBuilder.BuildAsync.
    /// </summary>
    public abstract Task<string> BuildAsync(SolutionBuilderContext context);
}
