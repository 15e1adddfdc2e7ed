/*
 * Declares one asynchronous lookup that takes a PLU string and returns a list of possibly null PLU
 * records.
 */
using VallaRix.Models;

namespace VallaRix.Interfaces
{
    public interface IPlusOnlineOrders
    {
        Task<List<Plu_Data?>> ReadPlusAsync(string plu);
    }
}
