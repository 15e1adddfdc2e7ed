using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// The address of a cluster's API server and the trust settings for its certificate.
    /// </summary>
    public class ClusterEndpoint
    {
        /// <summary>
        /// The API server's address, such as https://cluster.example:6443.
        /// </summary>
        [YamlMember(Alias = "server")]
        public string Server { get; set; }

        /// <summary>
        /// Base64 of the PEM certificate authority that signed the server's certificate.
        /// </summary>
        [YamlMember(Alias = "certificate-authority-data")]
        public string CertificateAuthorityData { get; set; }

        /// <summary>
        /// Path of a PEM certificate authority file, relative to the kubeconfig's folder.
        /// </summary>
        [YamlMember(Alias = "certificate-authority")]
        public string CertificateAuthority { get; set; }

        /// <summary>
        /// When true, the server's certificate is not checked.
        /// </summary>
        [YamlMember(Alias = "insecure-skip-tls-verify")]
        public bool SkipTlsVerify { get; set; }
    }
}
