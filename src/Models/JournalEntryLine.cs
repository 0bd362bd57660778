/*
 * A single line of a journal entry that posts to one account and may be tagged with a customer,
 * supplier or cost center.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Jaltatec.Models
{
    public class JournalEntryLine
    {
        public int LineId { get; set; }
        public int EntryId { get; set; }
        public int AccountId { get; set; }
        /// <summary>
        /// Debit and Credit are separate nullable amounts, so any sum over lines has to handle
        /// nulls.
        /// </summary>
        public decimal? Debit { get; set; }
        public decimal? Credit { get; set; }
        public string? Description { get; set; }
        public int? CustomerId { get; set; }
        /// <summary>
        /// Unlike CustomerId, this id has no navigation property here.
        /// </summary>
        public int? SupplierId { get; set; }
        public int? CostCenterId { get; set; }

        public virtual Account Account { get; set; }

        [ForeignKey("EntryId")]
        public virtual JournalEntry JournalEntry { get; set; }

        [ForeignKey("CustomerId")]
        public virtual Customer? Customer { get; set; }

        public virtual CostCenter? CostCenter { get; set; }
    }
}
