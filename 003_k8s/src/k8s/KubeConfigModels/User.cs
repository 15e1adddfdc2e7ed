using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// A named user entry of a kubeconfig.
    /// </summary>
    public class User
    {
        /// <summary>
        /// The name that contexts refer to.
        /// </summary>
        [YamlMember(Alias = "name")]
        public string Name { get; set; }

        /// <summary>
        /// How the user signs in to the API.
        /// </summary>
        [YamlMember(Alias = "user")]
        public UserCredentials UserCredentials { get; set; }
    }
}
