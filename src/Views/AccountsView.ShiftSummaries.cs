/*
 * Builds one summary row per work shift that overlaps the selected date range and binds the rows
 * to the shift summary grid. Shifts are loaded with their user and ordered newest first. For each
 * shift, the debit lines of journal entries linked to it by a withdrawal or expense reference are
 * summed and added to cash purchase payments in non-local currencies made during the shift. Those
 * foreign payments are also listed per currency as text. Open shifts, with no end time, count
 * payments with no upper time bound. Any failure shows an error message box and leaves the grid
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Newtonsoft.Json;
using Jaltatec.Models;
using System.Windows.Input;

namespace Jaltatec.Views
{
    public partial class AccountsView : UserControl
    {
        private void LoadShiftSummaries()
        {
            try
            {
                var range = GetDateRange();
                using (var db = new OperaPosDbContext())
                {
                    // The account with code "1110" is used only as a gate: if it is missing,
                    // foreign purchase payments are not added to withdrawals, but the per-currency
                    // text below is still built.
                    var cashAccount = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
                    // A shift is kept when it started by the range end and is either still open or
                    // ended on or after the range start; for example, a shift from day 1 to day 3
                    // appears for a range of day 2 to day 5.
                    var shifts = db.WorkShifts.Include(s => s.User)
                        .Where(s => s.StartTime <= range.End && (s.EndTime == null || s.EndTime >= range.Start))
                        .OrderByDescending(s => s.StartTime)
                        .ToList();

                    var list = new List<ShiftSummaryModel>();
                    foreach (var shift in shifts)
                    {
                        // انسحابات من سندات اليومية للوردية
                        var withdrawals = db.JournalEntries.Include(j => j.JournalEntryLines)
                            .Where(j => (j.ReferenceType == "Withdrawal" || j.ReferenceType == "EXPENSE") && j.ReferenceId == shift.ShiftId)
                            .SelectMany(j => j.JournalEntryLines)
                            .Where(l => l.Debit > 0)
                            .Sum(l => l.Debit ?? 0);

                        // مبالغ نقدية بالعملات الأجنبية
                        decimal foreignVal = 0;
                        if (cashAccount != null)
                        {
                            // This sums Amount rather than ForeignAmount, so the withdrawal total
                            // uses each payment's recorded amount while the text below shows the
                            // foreign figure.
                            foreignVal = db.InvoicePayments
                                .Include(p => p.Invoice)
                                .Where(p => p.Invoice.TransactionType == "Purchase" &&
                                            p.PaymentMethod == "Cash" &&
                                            p.PaymentDate >= shift.StartTime &&
                                            (shift.EndTime == null || p.PaymentDate <= shift.EndTime) &&
                                            p.CurrencyCode != null && p.CurrencyCode != "LOCAL")
                                .Sum(p => p.Amount);
                        }

                        // For example, 200 in journal debits plus 50 in foreign cash purchases
                        // gives 250 in the Withdrawals column.
                        decimal totalWithdrawals = withdrawals + foreignVal;

                        // نص العملات الأجنبية
                        var currGroups = db.InvoicePayments
                            .Include(p => p.Invoice)
                            .Where(p => p.Invoice.TransactionType == "Purchase" &&
                                        p.PaymentMethod == "Cash" &&
                                        p.PaymentDate >= shift.StartTime &&
                                        (shift.EndTime == null || p.PaymentDate <= shift.EndTime) &&
                                        p.CurrencyCode != null && p.CurrencyCode != "LOCAL")
                            .GroupBy(p => p.CurrencyCode)
                            .Select(g => new { Curr = g.Key, Amt = g.Sum(x => x.ForeignAmount) })
                            .ToList();
                        // Each currency becomes one line with its amount, up to two decimals,
                        // followed by the currency code; the text is "-" when there are none.
                        string foreignText = currGroups.Any() ? string.Join("\n", currGroups.Select(f => $"{f.Amt:0.##} {f.Curr}")) : "-";

                        list.Add(new ShiftSummaryModel
                        {
                            ShiftId = shift.ShiftId,
                            ShiftDate = shift.StartTime.ToString("dd/MM/yyyy"),
                            TimeRange = shift.StartTime.ToString("hh:mm tt") + " - " + (shift.EndTime == null ? "الآن" : shift.EndTime.Value.ToString("hh:mm tt")),
                            EmployeeName = shift.User != null ? (!string.IsNullOrEmpty(shift.User.FullName) ? shift.User.FullName : shift.User.Username) : "مجهول",
                            StartingCash = shift.StartingCash,
                            CashSales = shift.TotalCashSales,
                            CardSales = shift.TotalCardSales,
                            Withdrawals = totalWithdrawals,
                            Status = shift.EndTime == null ? "مفتوحة" : "مغلقة",
                            ForeignCurrenciesInfo = foreignText
                        });
                    }
                    // The grid is assigned only after every shift is processed, so an exception
                    // midway leaves the previous rows in place.
                    dgShiftSummary.ItemsSource = list;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء تحميل الورديات:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
