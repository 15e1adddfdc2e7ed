/*
 * Describes one application in a run profile: its owning profile, name, type, URLs, folder,
 * environment variables and start settings. The profile, name, type and variables are fixed at
 * construction. The endpoint and flag properties stay settable. GetPortOrNull derives a port from
 * BaseUrl.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableApplicationInfo : DictionaryBasedObject
{
    public RunProfileInfo Profile { get; }
    public string Name { get; }
    public string Type { get; }
    public string? BaseUrl { get; set; }
    public string? HealthCheckEndpoint { get; set; }
    public string? HealthUiEndpoint { get; set; }
    public string? KubernetesService { get; set; }
    public string? Folder { get; }
    public bool IsMauiProject { get; set; }
    public bool IsRunnable { get; set; }
    public RunnableApplicationExecutionInfo ExecutionInfo { get; }

    public Dictionary<string, string> EnvironmentVariables { get; }

    public RunnableApplicationInfo(
        RunProfileInfo profile,
        string name,
        string type,
        string? baseUrl,
        string? healthCheckEndpoint,
        string? healthUiEndpoint,
        string? kubernetesService,
        string? folder,
        Dictionary<string, string> environmentVariables,
        RunnableApplicationExecutionInfo executionInfo,
        bool isRunnable = true)
    {
        // ABP's Check throws on null here, and on null, empty or whitespace for name and type.
        // ExecutionInfo is not checked and may be null.
        Profile = Check.NotNull(profile, nameof(profile));
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
        Type = Check.NotNullOrWhiteSpace(type, nameof(type));
        BaseUrl = baseUrl;
        HealthCheckEndpoint = healthCheckEndpoint;
        HealthUiEndpoint = healthUiEndpoint;
        KubernetesService = kubernetesService;
        Folder = folder;
        EnvironmentVariables = Check.NotNull(environmentVariables, nameof(environmentVariables));
        ExecutionInfo = executionInfo;
        IsRunnable = isRunnable;
    }
    
    public int? GetPortOrNull()
    {
        if (BaseUrl.IsNullOrEmpty())
        {
            return null;
        }

        try
        {
            var uri = new Uri(BaseUrl);
            return uri.Port;
        }
        catch (Exception e)
        {
            return null;
        }
    }
}
