/*
 * Reads the controller's id and secret from value storage and, when both are present, exchanges
 * them at the configured token endpoint for an access token with the OAuth client-credentials
 * grant; it also returns the stored Kerberos attestation as parsed JSON. Refusals come back as a
 * ResponseWrapper holding the status code and a GenericResponseDTO built by Error, while an
 * HttpClient exception or an unreadable JSON body propagates to the caller.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.AgentController.Business.Services.Storage.Interfaces;
using Syteto.Common.DTO.API;
using Syteto.Common.DTO.Wrapper;

namespace Syteto.AgentController.Services.State;

/// <summary>
/// The controller counts as registered once the value storage holds its id and secret; tokens come
/// from the management platform's token endpoint (setting Platform:TokenUrl) as client credentials.
/// </summary>
public class StateService : IStateService
{
    private readonly HttpClient httpClient;
    private readonly IValueStorage storage;
    private readonly IConfiguration configuration;

    public StateService(HttpClient httpClient, IValueStorage storage, IConfiguration configuration)
    {
        this.httpClient = httpClient;
        this.storage = storage;
        this.configuration = configuration;
    }

    public async Task<ResponseWrapper<AgentTokenDTO>> GetAgentToken()
    {
        var id = this.storage.GetSensitiveValue("agent_controller_id");
        var secret = this.storage.GetSensitiveValue("agent_controller_secret");
        // The storage gives an empty string for a missing value, so either one being empty means
        // unregistered and no request is sent.
        if (id.Length == 0 || secret.Length == 0)
        {
            return Error(HttpStatusCode.ServiceUnavailable, "Agent Controller is not registered.");
        }

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = id,
            ["client_secret"] = secret
        });
        using var response = await this.httpClient.PostAsync(this.configuration["Platform:TokenUrl"], form);
        if (!response.IsSuccessStatusCode)
        {
            var message = await response.Content.ReadAsStringAsync();
            // The response body is preferred as the error message; with an empty body the reason
            // phrase is used, and an empty string if that is null.
            return Error(response.StatusCode, message.Length > 0 ? message : response.ReasonPhrase ?? string.Empty);
        }

        return new ResponseWrapper<AgentTokenDTO>
        {
            StatusCode = HttpStatusCode.OK,
            Result = await response.Content.ReadFromJsonAsync<AgentTokenDTO>()
        };
    }

    public JsonElement? GetKerberosAttestationInfo()
    {
        var document = this.storage.GetSensitiveValue("kerberos_attestation");
        // Empty stored text maps to null; otherwise the text must be valid JSON, or Deserialize
        // throws a JsonException.
        return document.Length == 0 ? null : JsonSerializer.Deserialize<JsonElement>(document);
    }

    private static ResponseWrapper<AgentTokenDTO> Error(HttpStatusCode statusCode, string message)
    {
        return new ResponseWrapper<AgentTokenDTO>
        {
            StatusCode = statusCode,
            ErrorResult = new GenericResponseDTO { Success = false, Message = message }
        };
    }
}
