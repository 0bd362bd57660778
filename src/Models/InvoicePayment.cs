/*
 * Payment entity recording one amount paid against an invoice by a given method, with a currency
 * code and exchange rate for foreign-currency details.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Jaltatec.Models
{
    public class InvoicePayment
    {
        [Key]
        public int PaymentId { get; set; }

        public int InvoiceId { get; set; }

        public string PaymentMethod { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal Amount { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal ForeignAmount { get; set; }

        public string CurrencyCode { get; set; } = "LOCAL";

        /// <summary>
        /// Keeps four decimal places while the amounts keep two; together with the LOCAL code, the
        /// default of 1 marks a local-currency payment.
        /// </summary>
        [Column(TypeName = "decimal(18, 4)")]
        public decimal ExchangeRate { get; set; } = 1;

        public DateTime PaymentDate { get; set; } = DateTime.Now;

        [ForeignKey("InvoiceId")]
        public virtual InvoiceHeader Invoice { get; set; }
    }
}
