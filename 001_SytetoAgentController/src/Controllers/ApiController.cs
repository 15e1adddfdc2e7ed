/*
 * Serves POST api/token by asking the state service for an agent token and returning it as JSON,
 * or passing on the service's status code and error body. An empty proxy header gets a 400 before
 * any service call or metric update. Otherwise each request increments a Prometheus counter
 * labelled with the controller id read from value storage and "success" or "failure". Failures are
 * also logged through a message template defined once.
 */
using System;
using System.Threading.Tasks;
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.AgentController.Business.Services.Storage.Interfaces;
using Syteto.Common.DTO.Wrapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Prometheus;
using Swashbuckle.AspNetCore.Annotations;
using System.Net;
using static Syteto.AgentController.Business.Helpers.EventIdGenerator;
using ApiControllerEvents = Syteto.AgentController.Business.Helpers.LogEvents.AgentController.ApiController;

namespace Syteto.AgentController.Controllers;

[Route("api")]
public class ApiController : ControllerBase
{
    private readonly IStateService stateService;
    private readonly ILogger<ApiController> logger;
    private readonly IValueStorage storage;

    /// <summary>
    /// Static, so one counter is shared by every request; label values must be passed in the order
    /// AgentControllerId, then Result.
    /// </summary>
    public static readonly Counter MetricCounterTokenRequest = Metrics.CreateCounter(
        $"selrara_proxy_token_requests_total",
        "Number of Agent Controller token requests received.",
        new CounterConfiguration
        {
            LabelNames = new[] { "AgentControllerId", "Result" }
        }
    );

    /// <summary>
    /// Built once with LoggerMessage.Define, so the template is parsed a single time; callers pass
    /// the endpoint name and the error message.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> LogError =
        LoggerMessage.Define<string, string>(
            LogLevel.Error,
            Generate(ApiControllerEvents.FailedToCallEndpoint),
            "Failed to invoke {Endpoint}; {Message}"
        );

    public ApiController(IStateService stateService, ILogger<ApiController> logger, IValueStorage storage)
    {
        this.stateService = stateService;
        this.logger = logger;
        this.storage = storage;
    }

    [HttpPost("token")]
    [SwaggerOperation(
    "AgentToken",
    Summary = "Obtain an access_token for the corresponding AgentProxy",
    Description = "Obtains a token for the corressponding AgentProxy. If AgentController is in Unregistered state, this endpoint returns ServiceUnavailable response."
    )]
    public async Task<IActionResult> GetTokenForAgent([FromHeader(Name = "X-Syteto-AgentProxy")] string agentProxy)
    {
        // The header value is only checked for presence and is not passed on to the state service.
        if (string.IsNullOrEmpty(agentProxy))
        {
            return BadRequest();
        }

        var result = await this.stateService.GetAgentToken();
        // Any status other than 200 is returned to the caller unchanged, together with the
        // service's ErrorResult as the body.
        if (result.StatusCode != HttpStatusCode.OK)
        {
            MetricCounterTokenRequest
                .WithLabels(this.storage.GetSensitiveValue("agent_controller_id"), "failure")
                .Inc();

            // The message is null when ErrorResult is null, and no exception is attached.
            LogError(logger, "api/token", result.ErrorResult?.Message, null);

            return this.StatusCode((int)result.StatusCode, result.ErrorResult);
        }

        MetricCounterTokenRequest
            .WithLabels(this.storage.GetSensitiveValue("agent_controller_id"), "success")
            .Inc();

        return new JsonResult(result.Result);
    }
}
