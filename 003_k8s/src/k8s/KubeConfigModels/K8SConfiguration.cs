using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// A kubeconfig file: clusters, users, and the named contexts that pair one of each.
    /// </summary>
    public class K8SConfiguration
    {
        /// <summary>
        /// The context used when none is named.
        /// </summary>
        [YamlMember(Alias = "current-context")]
        public string CurrentContext { get; set; }

        /// <summary>
        /// The named clusters.
        /// </summary>
        [YamlMember(Alias = "clusters")]
        public IList<Cluster> Clusters { get; set; }

        /// <summary>
        /// The named users.
        /// </summary>
        [YamlMember(Alias = "users")]
        public IList<User> Users { get; set; }

        /// <summary>
        /// The named contexts.
        /// </summary>
        [YamlMember(Alias = "contexts")]
        public IList<Context> Contexts { get; set; }
    }
}
