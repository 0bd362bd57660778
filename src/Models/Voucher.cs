/*
 * A money voucher with type, date, amount, payment method and notes, optionally tied to a customer
 * and a journal entry, with optional bank name, cheque number and due date. IsSynced starts false
 * on new objects.
 */
using System;

namespace Jaltatec.Models
{
    public class Voucher
    {
        public int VoucherId { get; set; }
        public string VoucherType { get; set; }
        public DateTime VoucherDate { get; set; }
        public decimal Amount { get; set; }
        public string Notes { get; set; }
        public int? CustomerId { get; set; }
        public int UserId { get; set; }
        public string PaymentMethod { get; set; }
        public string BankName { get; set; }
        public string CheckNumber { get; set; }
        public DateTime? DueDate { get; set; }
        public int? JournalEntryId { get; set; }
        public bool IsSynced { get; set; } = false;

        public virtual Customer Customer { get; set; }
    }
}
