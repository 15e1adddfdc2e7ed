using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// A named context entry of a kubeconfig.
    /// </summary>
    public class Context
    {
        /// <summary>
        /// The context's name.
        /// </summary>
        [YamlMember(Alias = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The cluster and user that the context pairs.
        /// </summary>
        [YamlMember(Alias = "context")]
        public ContextDetails ContextDetails { get; set; }
    }
}
