/*
 * Exposes read-only GET endpoints under api/v1/plus. Each endpoint makes one call to an injected
 * service and passes the result straight through: null becomes 404, and anything else becomes 200
 * with the data as the body. Three endpoints call ReadPlusAsync with the same empty first argument
 * and "0" last argument. They differ only in the integer they pass and in whether a category and
 * amount are forwarded. The fourth endpoint is hidden from API exploration and calls ReadConn
 * instead.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using Newtonsoft.Json;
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
    [Route("api/v1/plus")]
    [ApiController]
    [ApiKeyAuthorization]
    [OutputCache(PolicyName = "NoCache")]
    public class CategoriesController : ControllerBase
    {
        private readonly ILogger<CategoriesController> _logger;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PublicVariables _publicVariables;

        

        private readonly IPlusOnlineOrders _plusOnlineOrders;
        private readonly IContextService _contextService;
        /// <summary>
        /// Used here only by the hidden test endpoint.
        /// </summary>
        private readonly ICategoriesOnlineOrders _categoriesOnlineOrders;

        /// <summary>
        /// Supplies the data for all three ReadPlusAsync endpoints; its results are returned
        /// without reshaping.
        /// </summary>
        private readonly IBackendPdvOnlineOrders _backendPdvOnlineOrders;


        /// <summary>
        /// Initializes a new instance of the <see cref="CategoriesController"/> class.
        /// </summary>
        public CategoriesController(
            ILogger<CategoriesController> logger,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            PublicVariables publicVariables,

            IPlusOnlineOrders plusOnlineOrders,
            IContextService contextService,
            ICategoriesOnlineOrders categoriesOnlineOrders,

            IBackendPdvOnlineOrders backendPdvOnlineOrders
            )
        {
            _logger = logger;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _publicVariables = publicVariables;

            _plusOnlineOrders = plusOnlineOrders;
            _contextService = contextService;
            _categoriesOnlineOrders = categoriesOnlineOrders;
            _backendPdvOnlineOrders = backendPdvOnlineOrders;
        }

        /// <summary>
        /// Gets a list of all categories records.
        /// </summary>
        /// <returns>List of all categoies records>.</returns>
        [HttpGet("categories")]
        [ProducesResponseType(typeof(List<PLUVista>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetCategories()
        {
            // The integer argument is the only thing separating this call from the sub-categories
            // one, since category and amount are both empty strings here.
            var data = await _backendPdvOnlineOrders.ReadPlusAsync("", 2, "", "", "0");

            // Only a null result gives 404; an empty list is not null, so a backend with no
            // matching rows still answers 200 with [].
            return data == null ? NotFound() : Ok(data);
        }

        /// <summary>
        /// Gets a list of all sub categories records.
        /// </summary>
        /// <returns>List of all sub categories records>.</returns>
        [HttpGet("sub-categories")]
        [ProducesResponseType(typeof(List<PLUVista>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetSubCategories()
        {
            var data = await _backendPdvOnlineOrders.ReadPlusAsync("", 1, "", "", "0");

            return data == null ? NotFound() : Ok(data);
        }

        /// <summary>
        /// Gets a list of categories by category.
        /// </summary>
        /// <param name="category">category to search for.</param>
        /// <returns>List of all categoies records>.</returns>
        [HttpGet("categories/{category}/{amount:decimal}")]
        [ProducesResponseType(typeof(List<PLUVista>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetCategories(string category, decimal amount = 0)
        {
            // The route constraint means a request such as categories/abc/xyz does not reach this
            // action, because xyz is not a decimal. ToString() uses the current culture, so an
            // amount of 12.5 can reach the backend as "12,5" under a culture that uses a comma
            // separator.
            var data = await _backendPdvOnlineOrders.ReadPlusAsync("", 3, category, amount.ToString(), "0");

            return data == null ? NotFound() : Ok(data);
        }


        
        /// <summary>
        /// Test conexion
        /// </summary>
        /// <returns>Connection test result.</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("test")]
        [ProducesResponseType(typeof(List<SuperCat_Data>), StatusCodes.Status200OK)]
        public async Task<IActionResult> ReadConn()
        {
            // ApiExplorerSettings keeps this endpoint out of the generated API description, but it
            // can still be called with a valid key.
            var data = await _categoriesOnlineOrders.ReadConn();

            return data == null ? NotFound() : Ok(data);
        }
        

    }
}
