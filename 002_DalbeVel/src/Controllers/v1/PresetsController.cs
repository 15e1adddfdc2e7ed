using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using VallaRix.Interfaces;
using VallaRix.Models;
using LordaTec_SiePdv_Online_Orders_PublicVariables;
using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;
using DalbeVel.Attributes;

namespace DalbeVel.Controllers.v1
{
    /// <summary>
    /// Controller for accessing POS presets information.
    /// </summary>
    [Route("api/v1/presets")]
    [ApiController]
    [ApiKeyAuthorization]
    [OutputCache(PolicyName = "NoCache")]
    public class PresetsController : ControllerBase
    {
        private readonly ILogger<PresetsController> _logger;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PublicVariables _publicVariables;

        private readonly IContextService _contextService;

        private readonly IBackendPdvOnlineOrders _backendPdvOnlineOrders;

        /// <summary>
        /// Initializes a new instance of the <see cref="PresetsController"/> class.
        /// </summary>
        public PresetsController(
            ILogger<PresetsController> logger,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            PublicVariables publicVariables,

            IContextService contextService,

            IBackendPdvOnlineOrders backendPdvOnlineOrders
            )
        {
            _logger = logger;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _publicVariables = publicVariables;

            _contextService = contextService;
            _backendPdvOnlineOrders = backendPdvOnlineOrders;
        }


        /// <summary>
        /// Gets a list of presets by board id. Site Name verification is not required.
        /// </summary>
        /// <returns>List of all presets records>.</returns>
        [HttpGet("{tableroId}")]
        [ProducesResponseType(typeof(List<ItemTableroVistaAndroid>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetPresets(string tableroId)
        {
            // The numeric argument picks the board: 1 here and 2 for the secondboard route.
            // tableroId is forwarded as a string without any parsing.
            var data = await _backendPdvOnlineOrders.ReadPresetsAsync(tableroId, 1);

            return data == null ? NotFound() : Ok(data);
        }

        /// <summary>
        /// Gets a list of presets by board id. Site Name verification is not required.
        /// </summary>
        /// <returns>List of all presets records>.</returns>
        [HttpGet("secondboard/{tableroId}")]
        [ProducesResponseType(typeof(List<ItemTableroVistaAndroid>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetPresetSecondBoard(string tableroId)
        {
            // Same as GetPresets, but it reads board 2.
            var data = await _backendPdvOnlineOrders.ReadPresetsAsync(tableroId, 2);

            return data == null ? NotFound() : Ok(data);
        }


        /// <summary>
        /// Gets the catalogs by board id. If none is passed, it will return all. Site Name verification is not required.
        /// </summary>
        /// <returns>List of all preset catalots by id</returns>

        [HttpGet("catalog")]
        [ProducesResponseType(typeof(List<TableroVistaCatalogo>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetPresetsCatalogPer()
        {
            // An empty id returns the catalogs for every board. This is why the id-less route
            // exists alongside catalog/{tableroId}.
            var data = await _backendPdvOnlineOrders.ReadPresetsCatalogAsync("");

            return data == null ? NotFound() : Ok(data);
        }


        /// <summary>
        /// Gets the catalogs by board id. If none is passed, it will return all. Site Name verification is not required.
        /// </summary>
        /// <returns>List of all preset catalots by id</returns>

        [HttpGet("catalog/{tableroId}")]
        [ProducesResponseType(typeof(List<TableroVistaCatalogo>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetPresetsCatalogPerId(string tableroId)
        {
            // The id is forwarded as given. A null result gives 404, while an empty result is
            // still returned as 200.
            var data = await _backendPdvOnlineOrders.ReadPresetsCatalogAsync(tableroId);

            return data == null ? NotFound() : Ok(data);
        }

    }
}
