using System.Text.Json.Serialization;

namespace Syteto.Common.DTO.API;

/// <summary>
/// The access token the management platform's token endpoint issues, in its own JSON names.
/// </summary>
public class AgentTokenDTO
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}
