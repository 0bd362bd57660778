/*
 * Journal entry header grouping its debit and credit lines; ReferenceId and ReferenceType name a
 * source record as a plain id and type string rather than a navigation.
 */
using System;
using System.Collections.Generic;

namespace Jaltatec.Models
{
    public class JournalEntry
    {
        public int EntryId { get; set; }
        public DateTime? EntryDate { get; set; }
        public string Description { get; set; }
        public int? ReferenceId { get; set; }
        public bool IsSynced { get; set; } = false;
        public string ReferenceType { get; set; }

        public virtual ICollection<JournalEntryLine> JournalEntryLines { get; set; } = new List<JournalEntryLine>();
    }
}
