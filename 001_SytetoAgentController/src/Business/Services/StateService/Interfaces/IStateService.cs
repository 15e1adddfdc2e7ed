using System.Text.Json;
using Syteto.Common.DTO.API;
using Syteto.Common.DTO.Wrapper;

namespace Syteto.AgentController.Business.Services.StateService.Interfaces;

public interface IStateService
{
    /// <summary>
    /// Obtains an access token from the management platform; 503 while this controller is unregistered.
    /// </summary>
    Task<ResponseWrapper<AgentTokenDTO>> GetAgentToken();

    /// <summary>
    /// The controller's Kerberos attestation document, or null while there is none.
    /// </summary>
    JsonElement? GetKerberosAttestationInfo();
}
