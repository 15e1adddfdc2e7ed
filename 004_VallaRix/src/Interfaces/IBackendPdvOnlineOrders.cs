/*
 * Declares asynchronous reads for board presets, board catalogs, PLU lookups and special PLUs,
 * each returning a list of possibly null entries.
 */
using VallaRix.Models;

namespace VallaRix.Interfaces
{
    public interface IBackendPdvOnlineOrders
    {
        Task<List<ItemTableroVistaAndroid?>> ReadPresetsAsync(string tableroId, int tab);

        Task<List<PLUVista?>> ReadPlusAsync(string plu, int queryType, string categoria, string importe, string mod = "0");

        Task<List<TableroVistaCatalogo?>> ReadPresetsCatalogAsync(string tableroId);

        Task<List<PLUVista?>> ReadSpecialPlusAsync();
    }
}
