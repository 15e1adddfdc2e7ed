/*
 * Starts, stops and queries Docker Compose services on the local Docker host. Every compose stack
 * it starts is kept as a composite service in an in-memory list, so later calls can find that
 * stack's containers by name. Each public operation takes one shared lock around that list, and
 * all except the running check do their blocking Docker work on a thread-pool task. Compose files
 * are parsed as YAML to get the container names to match (container_name, else the service key)
 * and the top-level networks. Before a stack is built, its external networks are created on the
 * host if missing, and Docker failures are rethrown as studio exceptions that carry the original
 * message.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ductus.FluentDocker.Builders;
using Ductus.FluentDocker.Model.Containers;
using Ductus.FluentDocker.Services;
using Volo.Abp.DependencyInjection;
using YamlDotNet.RepresentationModel;

namespace Volo.Abp.Studio.Running;
public class DockerContainerApplicationRunner : ISingletonDependency
{
    /// <summary>
    /// Composite services started by this instance; the list is read and changed only while
    /// _lockObject is held.
    /// </summary>
    private List<ICompositeService> CompositeServices {get; set; } = new();
    /// <summary>
    /// Serializes all operations, so one thread never walks CompositeServices while another adds or
    /// removes an entry.
    /// </summary>
    private readonly object _lockObject = new object();

    /// <summary>
    /// Builds one composite service from all given compose files together and starts it, so
    /// services across the files share one stack; an empty list does nothing. Unlike StartAsync, it
    /// does not look for an already tracked container first, so each call adds a new entry.
    /// </summary>
    public async Task StartAllAsync(List<string> composeFiles, string? serviceName = null)
    {
        if (!composeFiles.Any())
        {
            return;
        }

        // Turns a display name into a lowercase project-style name; null stays null and falls back
        // to "containers" when the builder is set up.
        serviceName = NormalizeServiceName(serviceName);
        await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    //First, look for external networks and try to create them.
                    foreach (var composeFile in composeFiles)
                    {
                        // External networks must already exist before compose brings the stack up,
                        // because compose does not create networks marked external.
                        CreateNetworkIfNotExist(composeFile);
                    }

                    var compositeService = new Builder()
                        .UseContainer()
                        .UseCompose()
                        .ServiceName(serviceName ?? "containers")
                        .FromFile(composeFiles.ToArray())
                        .Build();

                    // The started service is kept so that later stop and state calls can find its
                    // containers.
                    CompositeServices.Add(compositeService.Start());
                }
                catch (Exception ex)
                {
                    // Only the inner exception's message is kept, under the Details data key.
                    throw new AbpStudioException("AbpStudio:DockerContainerStartFailure")
                        .WithData("Details", ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Starts the services of one compose file, first reusing a tracked stack that already holds a
    /// container of the same name, and only otherwise building a new stack.
    /// </summary>
    public async Task StartAsync(string composeFile, string? serviceName = null)
    {
        serviceName = NormalizeServiceName(serviceName);

        await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    //This container could be a part of a composite container, Try to find and start only the target service
                    if (TryStartExistingService(composeFile))
                    {
                        // Returning from the lambda ends the task, so no network check is done and
                        // no new stack is built.
                        return;
                    }

                    //No existing composite service, create a new one
                    CreateNetworkIfNotExist(composeFile);
                    var compositeService = new Builder()
                        .UseContainer()
                        .UseCompose()
                        .ServiceName(serviceName ?? "containers")
                        .FromFile(composeFile)
                        .Build();

                    CompositeServices.Add(compositeService.Start());
                }
                catch (Exception ex)
                {
                    throw new AbpStudioException("AbpStudio:DockerContainerStartFailure")
                        .WithData("Details", ex.Message);
                }
            }
        });
    }
    /// <summary>
    /// Checks if the service (or services) in the compose file are part of one of the existing composite services.
    /// If they are, starts them.
    /// </summary>
    private bool TryStartExistingService(string composeFile)
    {
        // Example: a file whose only service is db with container_name my-db gives ["my-db"], and
        // a tracked stack holding a container named my-db has that container started.
        var serviceContainerNames = ExtractServiceContainerNames(composeFile);

        foreach (var compositeService in CompositeServices)
        {
            bool found = false;
            foreach (var serviceName in serviceContainerNames)
            {
                var matchingContainer = compositeService.Containers.FirstOrDefault(x => x.Name == serviceName);
                if (matchingContainer != null)
                {
                    matchingContainer.Start();
                    found = true;
                }
            }

            // Only the first stack with any match is used: all of its matching containers have
            // been started, and later stacks are not checked.
            if (found)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stops and disposes every container and then its composite service, and finally empties the
    /// list so a later start builds fresh stacks.
    /// </summary>
    public async Task StopAllAsync()
    {
        await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    foreach (var item in CompositeServices)
                    {
                        foreach (var container in item.Containers)
                        {
                            container.Stop();
                            container.Dispose();
                        }
                        item.Stop();
                        item.Dispose();
                    }
                    // Reached only if no stop or dispose threw; after an exception the list keeps
                    // its entries.
                    CompositeServices.Clear();
                }
                catch (Exception ex)
                {
                    throw new AbpStudioException("AbpStudio:DockerContainerStopFailure")
                        .WithData("Details", ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Stops only the containers named in one compose file; the owning stack is disposed and
    /// dropped from the list once all of its containers report Stopped.
    /// </summary>
    public async Task StopAsync(string composeFile)
    {
        await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    var serviceContainerNames = ExtractServiceContainerNames(composeFile);
                    foreach (var item in CompositeServices)
                    {
                        bool found = false;
                        foreach (var serviceName in serviceContainerNames)
                        {
                            var matchingContainer = item.Containers.FirstOrDefault(x => x.Name == serviceName);
                            if (matchingContainer != null)
                            {
                                matchingContainer.Stop();

                                // We can dispose compositeService if all containers are stopped
                                if (item.Containers.All(x => x.State == ServiceRunningState.Stopped))
                                {
                                    // Removing from CompositeServices inside its own loop works
                                    // here because both loops are left right after, through break
                                    // and the found flag.
                                    item.Dispose();
                                    CompositeServices.Remove(item);
                                    found = true;
                                    break;
                                }
                            }
                        }

                        // When a match was stopped but other containers in that stack still run,
                        // found stays false and the search goes on to the next stack.
                        if (found) break;
                    }
                }
                catch (Exception ex)
                {
                    throw new AbpStudioException("AbpStudio:DockerContainerStopFailure")
                        .WithData("Details", ex.Message);
                }
            }
        });
    }
    

    /// <summary>
    /// Sorts the containers named in a compose file into running and stopped lists, using a freshly
    /// requested configuration for each one. A tracked stack whose containers are all stopped is
    /// disposed and dropped. Any exception gives an empty result instead of throwing.
    /// </summary>
    public async Task<DockerContainerStateCheckResult> CheckStateAsync(string composeFile)
    {
        DockerContainerStateCheckResult result = new DockerContainerStateCheckResult();

        try
        {
             await Task.Run(() =>
            {
                lock (_lockObject)
                {
                    var serviceContainerNames = ExtractServiceContainerNames(composeFile);

                    foreach (var item in CompositeServices)
                    {
                        bool found = false;
                        foreach (var serviceName in serviceContainerNames)
                        {
                            var matchingContainer = item.Containers.FirstOrDefault(x => x.Name == serviceName);

                            if (matchingContainer != null)
                            {
                                found = true;
                                var current = matchingContainer.GetConfiguration(true);

                                // A missing state causes the stack to be disposed and removed, and
                                // whatever was gathered in result so far is returned as it is.
                                if (current.State == null)
                                {
                                    item.Dispose();
                                    CompositeServices.Remove(item);
                                    return;
                                }

                                // Any status other than exited counts as running, so a created or
                                // paused container lands in RunningServices.
                                if (!current.State.Status.Equals("exited"))
                                {
                                    result.RunningServices.Add(serviceName);
                                }
                                else
                                {
                                    result.StoppedServices.Add(serviceName);
                                }
                            }
                        }

                        // Only the first stack holding a matching container is inspected, and
                        // break ends the search after it.
                        if (found)
                        {
                            // We can dispose compositeService if all containers are stopped
                            if (item.Containers.All(x => x.State == ServiceRunningState.Stopped))
                            {
                                item.Dispose();
                                CompositeServices.Remove(item);
                                return;
                            }

                            break;
                        }
                    }
                }
            });
        }
        catch
        {
            return new DockerContainerStateCheckResult();
        }

        return result;
    }
    
    /// <summary>
    /// Reports whether a container named in the compose file is attached to one of the file's
    /// top-level networks on the Docker host, so it also sees containers not tracked in
    /// CompositeServices. It runs synchronously under the lock, and any failure, including no
    /// reachable host, yields false.
    /// </summary>
    public bool CheckIfContainerIsAlreadyRunning(string composeFilePath)
    {
        lock (_lockObject)
        {
            try
            {
                var dockerHosts = new Hosts().Discover();
                // A native host is preferred, then one named default; if neither exists, the throw
                // is caught below and false is returned.
                var dockerHost = dockerHosts.FirstOrDefault(x => x.IsNative) ??
                                 dockerHosts.FirstOrDefault(x => x.Name == "default") ??
                                 throw new AbpStudioException(null, "Could not reach docker host.");

                var curNetworks = dockerHost.GetNetworks();

                var containerList = ExtractServiceContainerNames(composeFilePath);

                foreach (var networkName in ExtractNetworkNames(composeFilePath))
                {
                    foreach (var containerName in containerList)
                    {
                        // Networks that the file declares but the host lacks are skipped.
                        var network = curNetworks.FirstOrDefault(x => x.Name == networkName);

                        if (network != null)
                        {
                            // Names are compared exactly, so for a service without container_name
                            // only a container whose name equals the service key matches.
                            var usedBy = network.GetConfiguration(false).Containers.Any(x => x.Value.Name == containerName);

                            if (usedBy)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the compose file's top-level networks and creates on the host each one marked
    /// external: true that does not exist yet; other networks are left to compose. YAML or host
    /// errors propagate to the calling start method's catch.
    /// </summary>
    private void CreateNetworkIfNotExist(string composeFilePath)
    {
        var dockerHosts = new Hosts().Discover();
        var dockerHost = dockerHosts.FirstOrDefault(x => x.IsNative) ??
                         dockerHosts.FirstOrDefault(x => x.Name == "default") ??
                         throw new AbpStudioException(null, "Could not reach docker host.");

        using var reader = new StreamReader(composeFilePath);
        var yamlStream = new YamlStream();
        yamlStream.Load(reader);

        // root node'u al
        var rootNode = (YamlMappingNode)yamlStream.Documents[0].RootNode;

        // networks eriş
        if (rootNode.Children.TryGetValue(new YamlScalarNode("networks"), out var networksNode)
            && networksNode is YamlMappingNode networksMapping)
        {
            foreach (var network in networksMapping.Children)
            {
                var networkName = network.Key.ToString();
                // The external value is compared case-insensitively, so True and TRUE also count,
                // and the host's networks are listed again for each candidate.
                if (network.Value is YamlMappingNode networkMapping &&
                    networkMapping.Children.TryGetValue(new YamlScalarNode("external"), out var externalValue) &&
                    externalValue.ToString().ToLowerInvariant() == "true" &&
                    !dockerHost.GetNetworks().Any(x => x.Name == networkName))
                {
                    // The network is created with default creation parameters.
                    dockerHost.CreateNetwork(networkName, new NetworkCreateParams());
                }
            }
        }
    }

    /// <summary>
    /// Returns the keys of the top-level networks mapping, or an empty list when the file has no
    /// networks key or its value is not a mapping.
    /// </summary>
    private List<string> ExtractNetworkNames(string yamlFilePath)
    {
        using var reader = new StreamReader(yamlFilePath);
        var yamlStream = new YamlStream();
        yamlStream.Load(reader);

        // root node'u al
        var rootNode = (YamlMappingNode)yamlStream.Documents[0].RootNode;
        
        // networks eriş
        if (rootNode.Children.TryGetValue(new YamlScalarNode("networks"), out var networksNode)
            && networksNode is YamlMappingNode networksMapping)
        {
            return networksMapping.Children.Select(x => x.Key.ToString()).ToList(); 
        }

        return new List<string>();
    }

    /// <summary>
    /// Gets the container names (container_name or service key) from a compose file
    /// </summary>
    private List<string> ExtractServiceContainerNames(string yamlFilePath)
    {
        // Names follow the order of the services mapping; the casts throw if services or a service
        // entry is not a mapping, and the calling method's catch handles that.
        List<string> serviceNames = new List<string>();

        using (var reader = new StreamReader(yamlFilePath))
        {
            var yaml = new YamlStream();
            yaml.Load(reader);

            var root = (YamlMappingNode)yaml.Documents[0].RootNode;

            if (root.Children.TryGetValue(new YamlScalarNode("services"), out var services))
            {
                var serviceMap = (YamlMappingNode)services;

                foreach (var service in serviceMap.Children)
                {
                    var serviceKey = ((YamlScalarNode)service.Key).Value;
                    var serviceMapNode = (YamlMappingNode)service.Value;

                    // container_name
                    if (serviceMapNode.Children.TryGetValue(new YamlScalarNode("container_name"), out var containerName))
                    {
                        serviceNames.Add(((YamlScalarNode)containerName).Value!);
                    }
                    else
                    {
                        serviceNames.Add(serviceKey!);
                    }
                }
            }
        }

        return serviceNames;
    }
    
    /// <summary>
    /// Example: "My App!" becomes "my-app!" after the space is replaced, then the lowercase step
    /// changes nothing, and the regex drops "!" to give "my-app". Null or whitespace input is
    /// returned unchanged.
    /// </summary>
    private string? NormalizeServiceName(string? serviceName)
    {
        if (serviceName.IsNullOrWhiteSpace())
        {
            return serviceName;
        }
 
        // Boşlukları tire yap
        serviceName = serviceName!.Replace(" ", "-");

        // Büyük harfleri küçültüyoruz
        serviceName = serviceName.ToLowerInvariant();

        // İzin verilmeyen karakterleri temizliyoruz
        serviceName = Regex.Replace(serviceName, @"[^a-z0-9\-_]", "");

        // Each TrimStart runs once, in this order, so "-_web" becomes "_web" and then "web", while
        // "_-web" ends as "-web".
        serviceName = serviceName.TrimStart('-').TrimStart('_');

        return serviceName;
    }
}
