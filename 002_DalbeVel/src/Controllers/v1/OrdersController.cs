/*
 * Accepts a JSON order on POST api/v1/orders, saves it through the orders service, and turns the
 * service's own Status field into the HTTP status code. The steps run in this order: debug logging
 * of the request, model validation, save, null check, debug logging of the response, then the
 * status mapping. Both log lines are written only when DebugMode on the shared PublicVariables is
 * true. Each line is tagged with the session Guid from the context service so a request and its
 * response can be matched.
 */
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
    /// Controller for accessing Online Orders.
    /// </summary>
    [Route("api/v1/orders")]
    [ApiController]
    [ApiKeyAuthorization]
    [OutputCache(PolicyName = "NoCache")]
    public class OrdersController : ControllerBase
    {
        private readonly ILogger<OrdersController> _logger;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PublicVariables _publicVariables;

        

        private readonly IPlusOnlineOrders _plusOnlineOrders;
        private readonly IContextService _contextService;
        /// <summary>
        /// The only service this controller calls to persist an order.
        /// </summary>
        private readonly IOrdersOnlineOrders _ordersOnlineOrders;

        /// <summary>
        /// Initializes a new instance of the <see cref="OrdersController"/> class.
        /// </summary>
        public OrdersController(
            ILogger<OrdersController> logger,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            PublicVariables publicVariables,

            IPlusOnlineOrders plusOnlineOrders,
            IContextService contextService,
            IOrdersOnlineOrders ordersOnlineOrders
            )
        {
            _logger = logger;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _publicVariables = publicVariables;

            _plusOnlineOrders = plusOnlineOrders;
            _contextService = contextService;
            _ordersOnlineOrders = ordersOnlineOrders;
        }

        /// <summary>
        /// Saves an online order.
        /// </summary>
        /// <returns>Order response.</returns>
        [HttpPost(Name = "Captura de ordenes web")]
        [ProducesResponseType(typeof(OrderResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        [Consumes("application/json")]
        [Produces("application/json")]
        public async Task<IActionResult> PostOrder([FromBody] OrderTicket orderTicket)
        {
            // The request is logged before validation, so bodies that are later rejected still
            // appear in debug logs; the @ prefix records the object's properties rather than its
            // ToString text.
            if (_publicVariables.DebugMode)
                _logger.LogInformation("SessionID: {@Guid} Post Order Request => {@Request}", _contextService.Guid, orderTicket);

            if (!ModelState.IsValid)
            {
                // Returns a bare 400 with no error details in the body.
                return BadRequest();
            }

            var response = await _ordersOnlineOrders.SaveOnlineOrderAsync(orderTicket);

            // A null result skips the response log and returns 204 with no body.
            if (response == null)
                return NoContent();

            if (_publicVariables.DebugMode)
                _logger.LogInformation("SessionID: {@Guid} Post Order Response => {@Response}", _contextService.Guid, response);

            // The service's Status decides the HTTP code: for example, Status 404 yields NotFound
            // with the response as body. Any value not listed, such as 201 or 409, falls to 204,
            // and the response object is not sent.
            return response.Status switch
            {
                200 => Ok(response),
                400 => BadRequest(response),
                404 => NotFound(response),
                500 => StatusCode(500, response),
                _ => NoContent(),
            };
            
        }
    }
}
