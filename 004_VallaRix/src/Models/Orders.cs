/*
 * Models for submitting an order and reading the reply. OrderTicket carries the order id, open
 * status, staff, totals, sales type, payment reference and comments, along with lists of clients,
 * PLU lines and payments. OrderResponse returns a status, message, order, folio and time. Nullable
 * annotations are disabled for the whole file, so reference properties left null raise no compiler
 * warnings.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;

namespace VallaRix.Models
{
    public class OrderTicket
    {
        /// <summary>
        /// Order is the only property that data-annotation validation marks as required; every
        /// other property may be absent.
        /// </summary>
        [Required]
        public string Order { get; set; }
        /// <summary>
        /// Defaults to "1", and Production defaults to true, when the caller does not set them.
        /// </summary>
        public string OpenStatus { get; set; } = "1";
        public string Server { get; set; }
        public string Cashier { get; set; }
        public bool Production { get; set; } = true;
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        public decimal Credits { get; set; }
        public decimal Change { get; set; }
        public string SalesType { get; set; }
        public string PaymentTransactionId { get; set; }
        public string OrderComments { get; set; }
        public List<ClientOrder> Client { get; set; }
        public List<PluOrder> Plus { get; set; }
        public List<PaymentOrder> Payments { get; set; }
    }

    public class SubPlus
    {
        public string Description { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        /// <summary>
        /// Defaults to "0" when not set.
        /// </summary>
        public string TaxTable { get; set; } = "0";
    }

    public class PaymentOrder
    {
        public string Plu { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public class OrderResponse
    {
        public int Status { get; set; }
        public string Msg { get; set; }
        public string Order { get; set; }
        public string Folio { get; set; }
        public DateTime Time { get; set; }
    }
}
