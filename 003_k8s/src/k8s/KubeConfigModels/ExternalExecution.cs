using System.Collections.Generic;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// The exec entry of a kubeconfig user: a credential plugin to run.
    /// </summary>
    public class ExternalExecution
    {
        /// <summary>
        /// Environment variables set for the plugin, each a map with "name" and "value" keys
        /// (the "env" key in JSON and YAML kubeconfigs).
        /// </summary>
        [JsonPropertyName("env")]
        [YamlMember(Alias = "env")]
        public IList<Dictionary<string, string>> EnvironmentVariables { get; set; }
    }
}
