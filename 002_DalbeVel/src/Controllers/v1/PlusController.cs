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
    /// Controller for accessing POS Plus related information.
    /// </summary>
    [Route("api/v1")]
    [ApiController]
    [ApiKeyAuthorization]
    [OutputCache(PolicyName = "NoCache")]
    public class PlusController : ControllerBase
    {
        private readonly ILogger<PlusController> _logger;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PublicVariables _publicVariables;

        

        private readonly IPlusOnlineOrders _plusOnlineOrders;
        private readonly IContextService _contextService;

        private readonly IBackendPdvOnlineOrders _backendPdvOnlineOrders;


        /// <summary>
        /// Initializes a new instance of the <see cref="PlusController"/> class.
        /// </summary>
        public PlusController(
            ILogger<PlusController> logger,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            PublicVariables publicVariables,

            IPlusOnlineOrders plusOnlineOrders,
            IContextService contextService,

            IBackendPdvOnlineOrders backendPdvOnlineOrders
            )
        {
            _logger = logger;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _publicVariables = publicVariables;

            _plusOnlineOrders = plusOnlineOrders;
            _contextService = contextService;
            _backendPdvOnlineOrders = backendPdvOnlineOrders;
        }

        /// <summary>
        /// Gets a list of  plu's.
        /// </summary>
        /// <returns>List of plu's.</returns>
        [HttpGet("plus", Name = "Consulta Plus")]
        [ProducesResponseType(typeof(List<PLUVista>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetPlus(string mods = "0")
        {
            // Mode 0 with no PLU filter returns the whole catalog. The mods query value is passed
            // through unchecked and defaults to "0".
            var plus = await _backendPdvOnlineOrders.ReadPlusAsync("", 0, "", "", mods);

            return plus == null ? NotFound() : Ok(plus);
        }
        /// <summary>
        /// Gets a plu by number.
        /// </summary>
        /// <param name="plu">plu number to search for.</param>
        /// <returns>List of plu's by number</returns>

        [HttpGet("plus/{plu}", Name = "Consulta Plu por numero")]
        [ProducesResponseType(typeof(List<PLUVista>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetPlu(string plu)
        {
            // Same mode 0 call as GetPlus, but with the PLU number as the filter and modifiers
            // fixed at "0". The result is still a list, which may be empty.
            var plus = await _backendPdvOnlineOrders.ReadPlusAsync(plu, 0, "","","0");

            return plus == null ? NotFound() : Ok(plus);
        }

        /// <summary>
        /// Gets a list of special plu's. (pricing, cashback, service fees) 
        /// Note: these plu's are to not visible in POS App.
        /// </summary>
        /// <returns>List of special plu's by number</returns>

        [HttpGet("specialplus", Name = "Consulta Plu(s) especiales (cargos extras)")]
        [ProducesResponseType(typeof(List<PLUVista>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetSpecialPlus()
        {
            // Special PLUs come from a separate backend call and are not filtered by mode like the
            // other endpoints.
            var plus = await _backendPdvOnlineOrders.ReadSpecialPlusAsync();

            return plus == null ? NotFound() : Ok(plus);
        }
    }
}
