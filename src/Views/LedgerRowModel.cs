using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    /// <summary>
    /// These are plain properties with no change notification, so values should be set before
    /// binding. The details button shows only for the exact, case-sensitive type Manual_Journal.
    /// </summary>
    public class LedgerRowModel
    {
        public DateTime Date { get; set; }
        public string Description { get; set; }
        public string ReferenceType { get; set; }
        public string ReferenceId { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal RunningBalance { get; set; }

        // معرف القيد (مهم لتحميل القيد لو كان يدوياً)
        public int EntryId { get; set; }

        // خاصية للتحكم في ظهور زر التفاصيل (تظهر للقيود اليدوية فقط)
        public Visibility IsManualJournalVisibility => (ReferenceType == "Manual_Journal") ? Visibility.Visible : Visibility.Collapsed;
    }
}
