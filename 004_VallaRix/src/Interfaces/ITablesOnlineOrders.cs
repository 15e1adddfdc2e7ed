/*
 * Declares asynchronous reads of tax types and sales types, each returning a list of possibly null
 * entries.
 */
using VallaRix.Models;

namespace VallaRix.Interfaces
{
    public interface ITablesOnlineOrders
    {
        Task<List<TaxType?>> ReadTaxAsync();

        Task<List<SalesType?>> ReadSalesTypeAsync();
    }
}
