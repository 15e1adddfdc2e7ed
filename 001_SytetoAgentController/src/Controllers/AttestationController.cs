/*
 * Serves GET api/v1/attested-document/kerberos to authorized callers. It returns the state
 * service's Kerberos attestation info with 200, or a 503 carrying an unsuccessful
 * GenericResponseDTO while the service returns null.
 */
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.Common.DTO.API;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Syteto.AgentController.Controllers;

[Route("api/v1/attested-document")]
public class AttestationController : ControllerBase
{
    private readonly IStateService stateService;

    public AttestationController(IStateService stateService)
    {
        this.stateService = stateService;
    }

    [Route("kerberos")]
    [HttpGet]
    [Authorize]
    public IActionResult GetKerberosAttestationInfo()
    {
        var result = stateService.GetKerberosAttestationInfo();
        // A null result means the info is not available yet; it becomes a 503 rather than an error
        // or exception.
        if (result == null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new GenericResponseDTO
                {
                    Success = false,
                    Message = "Agent Controller is not ready to attest yet."
                });
        }

        return Ok(result);
    }  
}
