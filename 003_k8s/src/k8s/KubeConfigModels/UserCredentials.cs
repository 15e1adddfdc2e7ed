using YamlDotNet.Serialization;

namespace k8s.KubeConfigModels
{
    /// <summary>
    /// A user's credentials: a bearer token and/or a client certificate and key.
    /// </summary>
    public class UserCredentials
    {
        /// <summary>
        /// Bearer token sent with each request.
        /// </summary>
        [YamlMember(Alias = "token")]
        public string Token { get; set; }

        /// <summary>
        /// Base64 of the PEM client certificate.
        /// </summary>
        [YamlMember(Alias = "client-certificate-data")]
        public string ClientCertificateData { get; set; }

        /// <summary>
        /// Path of a PEM client certificate file, relative to the kubeconfig's folder.
        /// </summary>
        [YamlMember(Alias = "client-certificate")]
        public string ClientCertificate { get; set; }

        /// <summary>
        /// Base64 of the PEM private key of the client certificate.
        /// </summary>
        [YamlMember(Alias = "client-key-data")]
        public string ClientKeyData { get; set; }

        /// <summary>
        /// Path of a PEM private key file, relative to the kubeconfig's folder.
        /// </summary>
        [YamlMember(Alias = "client-key")]
        public string ClientKey { get; set; }
    }
}
