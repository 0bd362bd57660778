/*
 * Customer entity plus a lighter view model for listings. The entity carries contact, credit and
 * tax details, a price tier defaulting to Retail, a sync flag, and the journal entry lines tagged
 * to the customer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Jaltatec.Models
{
    public class Customer
    {
        [Key]
        public int CustomerId { get; set; }

        [Required]
        public string CustomerName { get; set; }

        public string Phone { get; set; }

        public string Address { get; set; }

        public decimal? CreditLimit { get; set; }

        public decimal? OpeningBalance { get; set; }

        public string TaxNumber { get; set; }

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Set from local time when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string PriceTier { get; set; } = "Retail";
        public bool IsSynced { get; set; } = false;

        public virtual ICollection<JournalEntryLine> JournalEntryLines { get; set; } = new List<JournalEntryLine>();
    }
    public class CustomerViewModel
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public decimal? CreditLimit { get; set; }
        /// <summary>
        /// The entity has no current balance, only OpeningBalance, so whoever builds this view
        /// model must compute and set it.
        /// </summary>
        public decimal CurrentBalance { get; set; }
    }
}
