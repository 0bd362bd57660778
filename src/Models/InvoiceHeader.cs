/*
 * Invoice header entity linking an invoice to its user, an optional customer or supplier, an
 * optional parent invoice and its detail lines. Status starts as Completed and IsSynced as false,
 * and the net amount is derived rather than stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Jaltatec.Models
{
    public class InvoiceHeader
    {
        public int InvoiceId { get; set; }

        public DateTime? InvoiceDate { get; set; }

        public string TransactionType { get; set; }

        public int UserId { get; set; }

        public decimal TotalAmount { get; set; }

        public decimal DiscountAmount { get; set; }

        public string Status { get; set; } = "Completed";

        /// <summary>
        /// Computed on read: TotalAmount 100 with DiscountAmount 15 gives 85.
        /// </summary>
        public decimal NetAmount => TotalAmount - DiscountAmount;

        public string? Notes { get; set; }
        /// <summary>
        /// Points to another invoice by id only; this class has no navigation for it.
        /// </summary>
        public int? ParentInvoiceId { get; set; }
        public bool IsSynced { get; set; } = false;

        // === Advanced B2B & Consignment Support ===
        public int? CustomerId { get; set; }

        [ForeignKey("CustomerId")]
        public virtual Customer? Customer { get; set; }

        public int? SupplierId { get; set; }

        [ForeignKey("SupplierId")]
        public virtual Supplier? Supplier { get; set; }

        public virtual User? User { get; set; }

        public virtual ICollection<InvoiceDetail> InvoiceDetails { get; set; } = new List<InvoiceDetail>();
    }
}
