using System;
using System.Net;
using System.Text.Json;

namespace k8s.Exceptions
{
    /// <summary>
    /// Thrown when the API server answers a request with a status other than success; the message
    /// carries the message of the Status object that the server sent back.
    /// </summary>
    public class KubernetesApiException : Exception
    {
        public KubernetesApiException(HttpStatusCode statusCode, string responseContent)
            : base($"The Kubernetes API answered {(int)statusCode} ({statusCode}): {GetStatusMessage(responseContent)}")
        {
            StatusCode = statusCode;
            ResponseContent = responseContent;
        }

        public HttpStatusCode StatusCode { get; }

        public string ResponseContent { get; }

        private static string GetStatusMessage(string responseContent)
        {
            try
            {
                using var status = JsonDocument.Parse(responseContent);
                if (status.RootElement.ValueKind == JsonValueKind.Object &&
                    status.RootElement.TryGetProperty("message", out var message) &&
                    message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString();
                }
            }
            catch (JsonException)
            {
            }

            return responseContent;
        }
    }
}
