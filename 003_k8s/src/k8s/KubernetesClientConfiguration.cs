using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using k8s.Exceptions;
using k8s.KubeConfigModels;
using YamlDotNet.Serialization;

namespace k8s;

/// <summary>
/// Where a cluster's API is and how to reach it: the server address, the trust settings for its
/// certificate and the user's credentials, as taken from one context of a kubeconfig file.
/// </summary>
public class KubernetesClientConfiguration
{
    /// <summary>
    /// The first file that the KUBECONFIG environment variable lists, else .kube/config in the
    /// user's home folder.
    /// </summary>
    public static string KubeConfigDefaultLocation
    {
        get
        {
            var fromEnvironment = Environment.GetEnvironmentVariable("KUBECONFIG")?
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault();
            return fromEnvironment ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kube", "config");
        }
    }

    /// <summary>
    /// The API server's address.
    /// </summary>
    public string Host { get; set; }

    /// <summary>
    /// Bearer token sent with each request, if any.
    /// </summary>
    public string AccessToken { get; set; }

    /// <summary>
    /// Client certificate, with its private key, offered to the server, if any.
    /// </summary>
    public X509Certificate2 ClientCertificate { get; set; }

    /// <summary>
    /// Certificate authorities that the server's certificate must chain up to; when empty, the
    /// machine's trusted roots are used.
    /// </summary>
    public X509Certificate2Collection SslCaCerts { get; set; }

    /// <summary>
    /// When true, the server's certificate is not checked.
    /// </summary>
    public bool SkipTlsVerify { get; set; }

    /// <summary>
    /// Reads a kubeconfig file (YAML or JSON); kubeconfigPath defaults to KubeConfigDefaultLocation.
    /// Keys this library does not use, such as a user's exec plugin, are skipped.
    /// </summary>
    public static K8SConfiguration LoadKubeConfig(string kubeconfigPath = null)
    {
        var path = kubeconfigPath ?? KubeConfigDefaultLocation;
        if (!File.Exists(path))
        {
            throw new KubeConfigException($"kubeconfig file '{path}' was not found.");
        }

        return new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
            .Deserialize<K8SConfiguration>(File.ReadAllText(path)) ?? new K8SConfiguration();
    }

    /// <summary>
    /// Builds the configuration of one context of a kubeconfig file: currentContext, or the file's
    /// current-context when that is null. An unknown context, or one whose cluster or user the file
    /// does not hold, throws a KubeConfigException.
    /// </summary>
    public static KubernetesClientConfiguration BuildConfigFromConfigFile(string kubeconfigPath = null, string currentContext = null)
    {
        var path = Path.GetFullPath(kubeconfigPath ?? KubeConfigDefaultLocation);
        var kubeConfig = LoadKubeConfig(path);
        var contextName = currentContext ?? kubeConfig.CurrentContext;
        if (string.IsNullOrEmpty(contextName))
        {
            throw new KubeConfigException($"No context was named and kubeconfig '{path}' has no current-context.");
        }

        var context = kubeConfig.Contexts?.FirstOrDefault(x => x.Name == contextName)?.ContextDetails
                      ?? throw new KubeConfigException($"Context '{contextName}' was not found in kubeconfig '{path}'.");
        var cluster = kubeConfig.Clusters?.FirstOrDefault(x => x.Name == context.Cluster)?.ClusterEndpoint;
        if (string.IsNullOrEmpty(cluster?.Server))
        {
            throw new KubeConfigException($"Cluster '{context.Cluster}' of context '{contextName}' has no server in kubeconfig '{path}'.");
        }

        // A context may name no user, for a cluster that takes anonymous requests.
        var user = string.IsNullOrEmpty(context.User)
            ? new UserCredentials()
            : kubeConfig.Users?.FirstOrDefault(x => x.Name == context.User)?.UserCredentials
              ?? throw new KubeConfigException($"User '{context.User}' of context '{contextName}' was not found in kubeconfig '{path}'.");
        var folder = Path.GetDirectoryName(path);
        var config = new KubernetesClientConfiguration
        {
            Host = cluster.Server,
            AccessToken = user.Token,
            SkipTlsVerify = cluster.SkipTlsVerify
        };

        var caPem = ReadPem(cluster.CertificateAuthorityData, cluster.CertificateAuthority, folder);
        if (caPem != null)
        {
            config.SslCaCerts = new X509Certificate2Collection();
            config.SslCaCerts.ImportFromPem(caPem);
        }

        var certificatePem = ReadPem(user.ClientCertificateData, user.ClientCertificate, folder);
        var keyPem = ReadPem(user.ClientKeyData, user.ClientKey, folder);
        if (certificatePem != null && keyPem != null)
        {
            // Reloaded from PKCS#12 because a key created from PEM stays ephemeral, which TLS client
            // authentication on Windows refuses.
            using var fromPem = X509Certificate2.CreateFromPem(certificatePem, keyPem);
            config.ClientCertificate = X509CertificateLoader.LoadPkcs12(fromPem.Export(X509ContentType.Pkcs12), null);
        }

        return config;
    }

    /// <summary>
    /// PEM text from base64 data, else from a file whose relative path is taken from the
    /// kubeconfig's folder; null when neither is set.
    /// </summary>
    private static string ReadPem(string base64Data, string file, string kubeconfigFolder)
    {
        if (!string.IsNullOrEmpty(base64Data))
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Data));
        }

        return string.IsNullOrEmpty(file) ? null : File.ReadAllText(Path.Combine(kubeconfigFolder, file));
    }
}
