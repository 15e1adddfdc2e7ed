using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// EnvVar represents an environment variable present in a container.
/// </summary>
public record V1EnvVar
{
    /// <summary>
    /// name of the environment variable.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// value of the variable; empty when it is taken from a source such as a secret.
    /// </summary>
    [JsonPropertyName("value")]
    public string Value { get; set; }
}
