/*
 * Maintenance endpoints under api/v1/maintenance. One reports the version and build from
 * BuildVersion. The other asks the update service to check for an update and, when the reply
 * begins with "Actualizando a version", shuts the process down. The shutdown runs on a background
 * task so the 200 reply carrying the message can be written first. That task waits, logs a closing
 * line, flushes Serilog, and then exits.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using DalbeVel.Attributes;
using DalbeVel.Interfaces;
using DalbeVel.Services;
using LordaTec_SiePdv_Online_Orders_PublicVariables;
using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;

namespace DalbeVel.Controllers.v1
{
    /// <summary>
    /// Controller suministra informacion del servicio.
    /// </summary>
    [Route("api/v1/maintenance")]
    [ApiController]
    [ApiKeyAuthorization]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [OutputCache(PolicyName = "NoCache")]
    public class StatusController : ControllerBase
    {
        private readonly ILogger<StatusController> _logger;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PublicVariables _publicVariables;
        private readonly IContextService _contextService;
        private readonly IUpdateApp _updateApp;

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusController"/> class.
        /// </summary>
        public StatusController(
            ILogger<StatusController> logger,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            PublicVariables publicVariables,
            IContextService contextService,
            IUpdateApp updateApp
            )
        {
            _logger = logger;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _publicVariables = publicVariables;
            _contextService = contextService;
            _updateApp = updateApp;
        }


        /// <summary>
        /// Gets the current state of the service.
        /// </summary>
        /// <returns>Returns a 200 response if service is up and running.</returns>
        /// <response code="200">Returns a 200 response if service is up and running.</response> 
        [HttpGet("status", Name = "Estado del Servicio")]
        public Task<IActionResult> GetState()
        {
            var VersionBuildNumber = new BuildVersion().GetBuildVersionData();

            // Expects GetBuildVersionData to return "version|build": "1.2.3|456" becomes "Version:
            // 1.2.3  build: 456". A string without '|' makes index [1] throw.
            var _Result = "Version: " + VersionBuildNumber.Split('|')[0] + "  build: " + VersionBuildNumber.Split('|')[1];

            // The method is not async, so the result is wrapped in an already completed task.
            return Task.FromResult<IActionResult>(Ok(_Result));
        }


        /// <summary>
        /// Check for any update on app.
        /// </summary>
        /// <returns> Message to check it out. </returns>
        /// <response code="200">Returns a 200 response if successful</response> 
        [HttpGet("update", Name = "Revisar actualizaciones al servicio")]
        public async Task<IActionResult> GetUpdateAsync()
        {
            var _result = await _updateApp.CheckUpdate();

            // A null or empty reply from the update check means there is nothing to report, so 204
            // is returned.
            if (string.IsNullOrEmpty(_result))
                return NoContent();

            // Built before the shutdown is scheduled, so the caller receives the same message
            // whether or not the process is about to exit.
            var iResult = Ok(_result);

            // Only this exact prefix triggers shutdown; StartsWith(string) compares case- and
            // culture-sensitively.
            if (_result.StartsWith("Actualizando a version"))
            {
                // Fire-and-forget: the discard means the request never awaits this task or sees
                // its exceptions.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500); // Let the response flush

                    // Falls back to the executable's file name without extension when AppName is
                    // not configured.
                    var appName = _configuration["AppName"] ?? Path.GetFileNameWithoutExtension(Environment.ProcessPath);

                    _logger.LogInformation(
                        "////===-===-=== Closing {AppName} v{Version} {BuildDate} ===-===-===\\\\\\\\",
                        appName,
                        new BuildVersion().GetBuildVersionData().Split('|')[0],
                        new BuildVersion().GetBuildVersionData().Split('|')[1]
                    );

                    // Must finish before Exit so buffered log events, including the closing line
                    // above, are written.
                    await Serilog.Log.CloseAndFlushAsync();
                    // Ends the whole process with exit code 1, cutting off any other requests
                    // still in flight.
                    Environment.Exit(1);
                });
            }

            return iResult;
        }

    }
}
