/*
 * Holds tax-type rows (id and percent) and sales-type rows (id, description, price table number).
 */
namespace VallaRix.Models
{
   
    public class TaxType
    {
        public int Id { get; set; }
        public decimal Percent { get; set; }
    }

    public class SalesType
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public int PriceTable { get; set; }
    }
}
