/*
 * Chart-of-accounts entity that forms a tree: each account may name a parent through
 * ParentAccountId, InverseParentAccount collects its children, and journal entry lines post
 * against it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
namespace Jaltatec.Models
{
    public class Account
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public string? AccountCode { get; set; }
        public int? ParentAccountId { get; set; }
        public string AccountType { get; set; }
        /// <summary>
        /// Balance is nullable, so an unset balance stays distinct from zero.
        /// </summary>
        public decimal? Balance { get; set; }
        public bool IsSynced { get; set; } = false;
        public int Level { get; set; } = 1;

        public virtual Account? ParentAccount { get; set; }
        public virtual ICollection<Account> InverseParentAccount { get; set; } = new List<Account>();
        public virtual ICollection<JournalEntryLine> JournalEntryLines { get; set; } = new List<JournalEntryLine>();
    }
}
