/*
 * Declares an asynchronous category read keyed by a category string, and an asynchronous read that
 * yields a string.
 */
using VallaRix.Models;

namespace VallaRix.Interfaces
{
    public interface ICategoriesOnlineOrders
    {
        Task<List<SuperCat_Data?>> ReadCategoriesAsync(string category);

        Task<string> ReadConn();
    }
}
