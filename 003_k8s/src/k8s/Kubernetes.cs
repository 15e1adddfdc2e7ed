/*
 * Wraps one HttpClient built from the client configuration: a handler that skips server
 * certificate checks or checks them against the kubeconfig's CAs, an optional client certificate,
 * and a bearer header when a token is set. The nested operation classes turn each call into a
 * relative path and use the shared SendAsync, which serializes any body, throws
 * KubernetesApiException on a non-success status and otherwise deserializes the JSON reply.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using k8s.Exceptions;
using k8s.Models;

namespace k8s;

/// <summary>
/// Talks to a cluster's API server over HTTP(S) with the address, trust settings and credentials of
/// a KubernetesClientConfiguration.
/// </summary>
public class Kubernetes : IKubernetes
{
    /// <summary>
    /// Null properties are left out of request bodies, so unset model fields are not sent as
    /// explicit nulls in a PUT.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient httpClient;

    public Kubernetes(KubernetesClientConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var handler = new HttpClientHandler();
        // SkipTlsVerify takes precedence: when set, any CA certificates are ignored and every
        // server certificate is accepted.
        if (config.SkipTlsVerify)
        {
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }
        else if (config.SslCaCerts is { Count: > 0 } caCerts)
        {
            // With CA certificates given, this callback replaces default validation; with none, no
            // callback is set and the platform's default checks apply.
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                IsSignedByCertificateAuthority(caCerts, certificate, errors);
        }

        if (config.ClientCertificate != null)
        {
            handler.ClientCertificates.Add(config.ClientCertificate);
        }

        // The trailing slash keeps a path in the server address (an API behind a proxy) in front of
        // the relative request paths.
        httpClient = new HttpClient(handler) { BaseAddress = new Uri(config.Host.TrimEnd('/') + "/") };
        // A null or empty token adds no Authorization header, so certificate-only users send none.
        if (!string.IsNullOrEmpty(config.AccessToken))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.AccessToken);
        }

        CoreV1 = new CoreV1Operations(this);
        NetworkingV1 = new NetworkingV1Operations(this);
    }

    public ICoreV1Operations CoreV1 { get; }

    public INetworkingV1Operations NetworkingV1 { get; }

    public void Dispose()
    {
        httpClient.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The server's certificate must chain up to one of the kubeconfig's certificate authorities,
    /// and not to the machine's trusted roots, and must name the host that was asked for.
    /// </summary>
    private static bool IsSignedByCertificateAuthority(X509Certificate2Collection caCerts, X509Certificate2 certificate, SslPolicyErrors errors)
    {
        // A missing certificate or a host name mismatch fails at once; only chain errors are let
        // through, because a private CA is not among the machine roots and the chain is rebuilt
        // below.
        if (certificate == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
        {
            return false;
        }

        using var chain = new X509Chain();
        // CustomRootTrust makes the kubeconfig CAs the only roots, so a certificate from a
        // publicly trusted authority that does not chain to them is refused; revocation is not
        // checked.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(caCerts);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so a failed call can pass the server's Status
        // JSON to the exception.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new KubernetesApiException(response.StatusCode, content);
        }

        return JsonSerializer.Deserialize<T>(content, JsonOptions);
    }

    /// <summary>
    /// Escapes one path segment, so "a b" becomes "a%20b" and a slash stays inside its segment;
    /// null throws ArgumentNullException.
    /// </summary>
    private static string Segment(string value) => Uri.EscapeDataString(value ?? throw new ArgumentNullException(nameof(value)));

    private sealed class CoreV1Operations(Kubernetes client) : ICoreV1Operations
    {
        public Task<V1ServiceList> ListNamespacedServiceAsync(string namespaceParameter, CancellationToken cancellationToken = default) =>
            client.SendAsync<V1ServiceList>(HttpMethod.Get, $"api/v1/namespaces/{Segment(namespaceParameter)}/services", null, cancellationToken);

        public Task<V1Service> ReadNamespacedServiceAsync(string name, string namespaceParameter, CancellationToken cancellationToken = default) =>
            client.SendAsync<V1Service>(HttpMethod.Get, $"api/v1/namespaces/{Segment(namespaceParameter)}/services/{Segment(name)}", null, cancellationToken);

        public Task<V1Service> ReplaceNamespacedServiceAsync(V1Service body, string name, string namespaceParameter, CancellationToken cancellationToken = default) =>
            client.SendAsync<V1Service>(HttpMethod.Put, $"api/v1/namespaces/{Segment(namespaceParameter)}/services/{Segment(name)}", body ?? throw new ArgumentNullException(nameof(body)), cancellationToken);

        /// <summary>
        /// Only a non-null selector adds the query: "app=web" becomes labelSelector=app%3Dweb, and
        /// an empty string still adds an empty parameter.
        /// </summary>
        public Task<V1PodList> ListNamespacedPodAsync(string namespaceParameter, string labelSelector = null, CancellationToken cancellationToken = default) =>
            client.SendAsync<V1PodList>(
                HttpMethod.Get,
                $"api/v1/namespaces/{Segment(namespaceParameter)}/pods" + (labelSelector == null ? "" : "?labelSelector=" + Uri.EscapeDataString(labelSelector)),
                null,
                cancellationToken);

        public Task<V1Pod> DeleteNamespacedPodAsync(string name, string namespaceParameter, CancellationToken cancellationToken = default) =>
            client.SendAsync<V1Pod>(HttpMethod.Delete, $"api/v1/namespaces/{Segment(namespaceParameter)}/pods/{Segment(name)}", null, cancellationToken);
    }

    private sealed class NetworkingV1Operations(Kubernetes client) : INetworkingV1Operations
    {
        public Task<V1IngressList> ListNamespacedIngressAsync(string namespaceParameter, CancellationToken cancellationToken = default) =>
            client.SendAsync<V1IngressList>(HttpMethod.Get, $"apis/networking.k8s.io/v1/namespaces/{Segment(namespaceParameter)}/ingresses", null, cancellationToken);

        public Task<V1IngressClassList> ListIngressClassAsync(CancellationToken cancellationToken = default) =>
            client.SendAsync<V1IngressClassList>(HttpMethod.Get, "apis/networking.k8s.io/v1/ingressclasses", null, cancellationToken);
    }
}
