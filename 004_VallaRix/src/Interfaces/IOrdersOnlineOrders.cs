/*
 * Declares one asynchronous call that takes an order ticket and returns a possibly null order
 * response.
 */
using VallaRix.Models;

namespace VallaRix.Interfaces
{
    public interface IOrdersOnlineOrders
    {
        Task<OrderResponse?> SaveOnlineOrderAsync(OrderTicket orderTicket);
    }
}
