using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// The cluster and user names that a context pairs.
    /// </summary>
    public class ContextDetails
    {
        /// <summary>
        /// Name of a cluster entry.
        /// </summary>
        [YamlMember(Alias = "cluster")]
        public string Cluster { get; set; }

        /// <summary>
        /// Name of a user entry.
        /// </summary>
        [YamlMember(Alias = "user")]
        public string User { get; set; }
    }
}
