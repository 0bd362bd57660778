/*
 * Shows the ledger of one leaf account. The constructor fills the account picker and sets the
 * range to the current month so far. The search handler sums the account's lines dated before the
 * range into an opening balance, then lists each line in the range with a running balance, plus
 * debit and credit totals. The edit and delete handlers take an entry id from a button's Tag, act
 * on that entry, then rerun the search to refresh the grid. Every handler opens its own
 * short-lived OperaPosDbContext, so no tracked state is shared between calls.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    // نموذج عرض حركات الحساب
    public class SimpleTransaction
    {
        public int Id { get; set; } // لربط الحركة بالقيد لاحقاً
        public DateTime Date { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public bool IsIncoming { get; set; }

        // خاصية لعرض المبلغ مع الإشارة والعملة
        public string AmountDisplay
        {
            // The sign comes only from IsIncoming and Amount is formatted N2 after
            // App.CurrencySymbol. For example, Amount 1234.5 incoming gives "+ symbol 1,234.50"
            // under a culture using comma grouping.
            get
            {
                if (IsIncoming)
                    return $"+ {App.CurrencySymbol} {Amount:N2}"; // إيراد
                else
                    return $"- {App.CurrencySymbol} {Amount:N2}"; // منصرف
            }
        }
    }

    public partial class AccountLedgerUserControl : UserControl
    {
        public AccountLedgerUserControl()
        {
            // Must run first, since LoadAccounts and the date lines below use the named XAML
            // controls.
            InitializeComponent();
            LoadAccounts();
            // Midnight on the first day of the current month, so the default range starts at the
            // month's beginning.
            dpFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Carries the current time, but the search widens the end date to the end of that day
            // anyway.
            dpTo.SelectedDate = DateTime.Now;
        }

        private void LoadAccounts()
        {
            using (var db = new OperaPosDbContext())
            {
                // Every id that some account names as its parent. These are group accounts and are
                // left out of the picker.
                var parentIds = db.Accounts.Where(a => a.ParentAccountId != null).Select(a => a.ParentAccountId).Distinct().ToList();
                // Keeps only accounts no other account points to, ordered by code on the server.
                // The first ToList makes the interpolated display string get built in memory.
                var list = db.Accounts
                             .Where(a => !parentIds.Contains(a.AccountId))
                             .OrderBy(a => a.AccountCode)
                             .ToList() // لإجبار السيرفر على جلب البيانات
                             .Select(a => new { a.AccountId, Name = $"{a.AccountCode} - {a.AccountName}" })
                             .ToList();

                // The items are anonymous objects; BtnSearch_Click casts SelectedValue to int, so
                // the picker's value must resolve to AccountId.
                cmbAccounts.ItemsSource = list;
            }
        }

        // التأكد من التاريخ عند الضغط على بحث
        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Without an account there is nothing to query, so the handler warns and stops.
            if (cmbAccounts.SelectedValue == null) { MessageBox.Show("الرجاء اختيار الحساب أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            int accountId = (int)cmbAccounts.SelectedValue;
            // With no From date, nothing falls before the range, so the opening balance is zero
            // and every line up to the To date is listed.
            DateTime fromDate = dpFrom.SelectedDate ?? DateTime.MinValue;
            // تعديل تاريخ النهاية ليشمل اليوم كاملاً
            DateTime toDate = dpTo.SelectedDate.HasValue ? dpTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1) : DateTime.MaxValue;

            using (var db = new OperaPosDbContext())
            {
                // An id with no matching account ends the search silently and leaves the previous
                // grid and totals in place.
                var acc = db.Accounts.Find(accountId);
                if (acc == null) return;

                // The normal side is taken from the first character of the account code: codes
                // starting with 1 or 5 grow with debits, all others grow with credits.
                bool isDebitNormal = acc.AccountCode.StartsWith("1") || acc.AccountCode.StartsWith("5");

                // Lines strictly before fromDate. Lines whose entry has a null date match neither
                // this filter nor the period filter, so they count nowhere.
                var openingLines = db.JournalEntryLines
                                     .Include(l => l.JournalEntry)
                                     .Where(l => l.AccountId == accountId && l.JournalEntry.EntryDate < fromDate)
                                     .ToList();

                // A null Debit or Credit counts as zero.
                decimal opDebit = openingLines.Sum(l => l.Debit ?? 0);
                decimal opCredit = openingLines.Sum(l => l.Credit ?? 0);

                // With debits of 500 and credits of 200, a debit-normal account opens at 300 and a
                // credit-normal one at -300.
                decimal openingBalance = isDebitNormal ? (opDebit - opCredit) : (opCredit - opDebit);

                // Both ends are inclusive, and the sort is by entry date only, so lines sharing a
                // date have no set order among themselves.
                var lines = db.JournalEntryLines
                     .Include(l => l.JournalEntry)
                     .Where(l => l.AccountId == accountId && l.JournalEntry.EntryDate >= fromDate && l.JournalEntry.EntryDate <= toDate)
                     .OrderBy(l => l.JournalEntry.EntryDate).ToList();

                var resultList = new List<LedgerRowModel>();

                // Added when earlier lines exist even if they net to zero. The row carries zero
                // debit and credit, so the totals below cover only the period.
                if (openingBalance != 0 || openingLines.Any())
                {
                    resultList.Add(new LedgerRowModel
                    {
                        Date = fromDate,
                        Description = "رصيد افتتاحي (مُرحل من فترات سابقة)",
                        ReferenceType = "-",
                        ReferenceId = "-",
                        Debit = 0, Credit = 0,
                        RunningBalance = openingBalance
                    });
                }

                // The running balance starts from the opening figure, so the final balance covers
                // all history while the totals cover the range.
                decimal currentBalance = openingBalance;
                decimal totalDebit = 0, totalCredit = 0;

                foreach (var line in lines)
                {
                    decimal d = line.Debit ?? 0;
                    decimal c = line.Credit ?? 0;
                    totalDebit += d; totalCredit += c;

                    // A credit-normal account at 300 with a line of credit 50 moves to 350. A
                    // debit of 50 would move it to 250.
                    if (isDebitNormal) currentBalance += (d - c);
                    else currentBalance += (c - d);

                    // For "Manual_Journal" entries the reference shown is the entry's own id.
                    // Otherwise it is the entry's ReferenceId, or "-" when that is null.
                    resultList.Add(new LedgerRowModel
                    {
                        Date = line.JournalEntry.EntryDate.GetValueOrDefault(),
                        // إذا كان الوصف في السطر فارغ، نأخذ الوصف العام من القيد الرئيسي
                        Description = string.IsNullOrEmpty(line.Description) ? line.JournalEntry.Description : line.Description,
                        ReferenceType = line.JournalEntry.ReferenceType,
                        ReferenceId = (line.JournalEntry.ReferenceType == "Manual_Journal") ? line.JournalEntry.EntryId.ToString() : (line.JournalEntry.ReferenceId?.ToString() ?? "-"),
                        Debit = d,
                        Credit = c,
                        RunningBalance = currentBalance,
                        EntryId = line.EntryId // تخزين رقم القيد
                    });
                }

                // A new list replaces the previous rows on each search.
                dgLedger.ItemsSource = resultList;

                // عرض الإجماليات الجديدة
                txtTotalDebit.Text = totalDebit.ToString("N2");
                txtTotalCredit.Text = totalCredit.ToString("N2");
                // A negative figure means the account sits on the side opposite its normal one.
                txtFinalBalance.Text = currentBalance.ToString("N2");
            }
        }

        // دالة تعديل القيد
        private void BtnEditJournal_Click(object sender, RoutedEventArgs e)
        {
            // التأكد أن العنصر المرسل هو Button وأن الـ Tag يحتوي على رقم
            if (sender is Button btn && btn.Tag is int entryId)
            {
                // فتح نافذة القيد اليومية
                JournalEntryWindow jeWindow = new JournalEntryWindow(entryId);

                // عرض النافذة بشكل مودال (تمنع التفاعل مع النافذة الخلفية حتى يتم إغلاقها)
                jeWindow.ShowDialog();

                // تحديث الجدول بعد إغلاق النافذة لكي نرى التعديلات
                BtnSearch_Click(null, null);
            }
        }

        // دالة حذف القيد نهائياً
        private void BtnDeleteJournal_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a boxed int acts. Any other sender does nothing.
            if (sender is Button btn && btn.Tag is int entryId)
            {
                // Any answer other than Yes leaves the entry untouched.
                if (MessageBox.Show("هل أنت متأكد من حذف هذا القيد المحاسبي نهائياً؟ لا يمكن التراجع عن هذا الإجراء.", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    using (var db = new OperaPosDbContext())
                    {
                        // نحمل القيد مع جميع تفاصيله (الحسابات المدينة والدائنة) للحذف الآمن
                        var entry = db.JournalEntries.Include(j => j.JournalEntryLines).FirstOrDefault(j => j.EntryId == entryId);
                        // An id that no longer exists ends the handler without a message.
                        if (entry != null)
                        {
                            // نسمح بالحذف فقط إذا كان القيد يدوياً (نحمي فواتير المبيعات والمشتريات من الحذف من هنا)
                            if (entry.ReferenceType == "Manual_Journal")
                            {
                                // Entries of any other ReferenceType never reach this point and
                                // end without a message. Here the lines and then the header are
                                // removed under one transaction.
                                using (var transaction = db.Database.BeginTransaction())
                                {
                                    try
                                    {
                                        // 1. حذف التفاصيل (أسطر الحسابات)
                                        db.JournalEntryLines.RemoveRange(entry.JournalEntryLines);

                                        // 2. حذف الرأس الرئيسي للقيد
                                        db.JournalEntries.Remove(entry);

                                        // 3. حفظ التغييرات وتطبيقها في قاعدة البيانات
                                        db.SaveChanges();
                                        // Committing after SaveChanges makes both removals
                                        // permanent together.
                                        transaction.Commit();

                                        MessageBox.Show("تم حذف القيد بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);

                                        // تحديث الجدول لإخفاء القيد المحذوف
                                        BtnSearch_Click(null, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Undoes the removal so neither the lines nor the header
                                        // are deleted. The context holding the removed entities is
                                        // disposed right after.
                                        transaction.Rollback(); // التراجع في حالة حدوث خطأ
                                        MessageBox.Show("حدث خطأ أثناء الحذف:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
