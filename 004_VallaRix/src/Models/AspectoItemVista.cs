/*
 * Models two things. One is a three-level category tree: super categories hold categories,
 * categories hold subcategories, and each level has long and short names. The other is board items
 * placed on a grid by row, column, spans and weights, with char codes for cell shape and
 * occupancy. ItemTableroVistaAndroid wraps an ItemTableroVista, which in turn carries PLUVista
 * objects.
 */
namespace VallaRix.Models
{
    public class SuperCat_Data
    {
        public string SuperCategory { get; set; }
        public string LongName { get; set; }
        public string ShortName { get; set; }
        public List<Cat_Data> Categories { get; set; }
    }

    public class Cat_Data
    {
        public string Category { get; set; }
        public string LongName { get; set; }
        public string ShortName { get; set; }
        public List<SubCat_Data> SubCategories { get; set; }

    }

    public class SubCat_Data
    {
        public string SubCategory { get; set; }
        public string LongName { get; set; }
        public string ShortName { get; set; }

    }

    public class ItemTableroVista
    {
        public string id { get; set; }
        public string tablero_id { get; set; }
        public string boton { get; set; }
        public string plu_id { get; set; }
        public string nombre { get; set; }
        public string img { get; set; }
        public string nombre_largo { get; set; }
        public string nombre_corto { get; set; }
        public int letra_blanca { get; set; }
        public int letra_negrita { get; set; }
        public int tamanio_letra { get; set; }
        public PLUVista plu_vista { get; set; }
        public PLUVista categoria_plu { get; set; }
        public bool imagen { get; set; }
    }

    /// <summary>
    /// Grid cell placement: position, row and column spans, relative weights, a colour or image
    /// string, and the wrapped item in item_aspecto, which is declared nullable.
    /// </summary>
    public class ItemTableroVistaAndroid
    {
        public int row_span { get; set; }
        public int column_span { get; set; }
        public int row { get; set; }
        public int column { get; set; }
        public string color_image { get; set; }
        public bool has_item { get; set; }
        public decimal column_weight { get; set; }
        public decimal row_weight { get; set; }
        public ItemTableroVista? item_aspecto { get; set; }
        /// <summary>
        /// These two flags are bool here, while ItemTableroVista stores the same names as int, so
        /// any mapping between the two classes has to convert them.
        /// </summary>
        public bool letra_blanca { get; set; }
        public bool letra_negrita { get; set; }
        public int tamanio_letra { get; set; }
        public int view_type { get; set; }
    }

    public class TableroVista
    {
        public string id { get; set; }
        public string descripcion { get; set; }
        public string cuadro_config { get; set; }
        public string cuadro_aspecto { get; set; }
    }

    public class TableroVistaCatalogo
    {
        public string id { get; set; }
        public string descripcion { get; set; }
    }

    /// <summary>
    /// The first four codes describe cell shape and the last three describe occupancy.
    /// CUADRO_OCUPADO shares '1' with CUADRO_DOBLE_HORIZONTAL, and CUADRO_DESOCUPADO shares '0'
    /// with CUADRO_SENCILLO, so a char alone does not say which group it belongs to.
    /// </summary>
    public class TableroVistaProps
    {
        public const char CUADRO_SENCILLO = '0';
        public const char CUADRO_DOBLE_HORIZONTAL = '1';
        public const char CUADRO_DOBLE_VERTICAL = '2';
        public const char CUADRO_DOBLE = '3';

        public const char CUADRO_OCUPADO = '1';
        public const char CUADRO_DESOCUPADO = '0';
        public const char CUADRO_EXTENSION = 'e';
    }
}
