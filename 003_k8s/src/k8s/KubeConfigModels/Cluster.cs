using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// A named cluster entry of a kubeconfig.
    /// </summary>
    public class Cluster
    {
        /// <summary>
        /// The name that contexts refer to.
        /// </summary>
        [YamlMember(Alias = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Where the cluster's API is and how its certificate is checked.
        /// </summary>
        [YamlMember(Alias = "cluster")]
        public ClusterEndpoint ClusterEndpoint { get; set; }
    }
}
