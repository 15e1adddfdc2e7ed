namespace VallaRix.Models
{
    /// <summary>
    /// One catalog item as PlusOnlineOrders reads it; the names are the query's column aliases.
    /// </summary>
    public class Plu_Data
    {
        public string? plu { get; set; }
        public string? longname { get; set; }
        public string? shortname { get; set; }
        public decimal price1 { get; set; }
        public decimal price2 { get; set; }
        public decimal price3 { get; set; }
        public decimal price4 { get; set; }
        public decimal price5 { get; set; }
        public decimal price6 { get; set; }
        public decimal price7 { get; set; }
        public decimal price8 { get; set; }
        public decimal price9 { get; set; }
        public int ismodifier { get; set; }
        public string? modifierspreset { get; set; }
        public decimal salestax { get; set; }
    }

    /// <summary>
    /// A catalog entry as the board and category reads return it: an item, or a category or sub
    /// category (then only plu, the names and, for a sub category, categoria are set).
    /// </summary>
    public class PLUVista
    {
        public string? plu { get; set; }
        public string? nombre_largo { get; set; }
        public string? nombre_corto { get; set; }
        public decimal precio { get; set; }
        public decimal iva { get; set; }
        public bool modificador { get; set; }
        public string? tablero_mod { get; set; }
        public string? categoria { get; set; }
    }
}
