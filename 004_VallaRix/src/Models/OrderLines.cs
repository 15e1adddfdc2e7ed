namespace VallaRix.Models
{
    /// <summary>
    /// The customer of an online order; InsertUpdateClient stores it in PdvCli.
    /// </summary>
    public class ClientOrder
    {
        public string? ClientId { get; set; }
        public string? Name { get; set; }
        public string? Address { get; set; }
        public string? Address2 { get; set; }
        public string? City { get; set; }
        public string? ZipCode { get; set; }
        public string? Email { get; set; }
        public string? Telephone { get; set; }
        public string? MobilPhone { get; set; }
        public string? Memo1 { get; set; }
        public string? Memo2 { get; set; }
        public string? Memo3 { get; set; }
        public string? Memo4 { get; set; }
    }

    /// <summary>
    /// One item line of an online order, with its modifiers in SubPlus.
    /// </summary>
    public class PluOrder
    {
        public string? Plu { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        public string TaxTable { get; set; } = "0";
        public string? Comments { get; set; }
        public List<SubPlus>? SubPlus { get; set; }
    }
}
