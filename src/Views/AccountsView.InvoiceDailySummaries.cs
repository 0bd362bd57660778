/*
 * Builds one summary row per calendar day in the range from GetDateRange and binds the rows to
 * dgDailySummary. Completed invoices, closed shifts, receipt vouchers and certain cash-account
 * journal entries for the range are loaded into memory first. Per-day cash-credit sums, invoice
 * payment totals and foreign-currency totals are then queried inside the loop against the same
 * context, so the context must stay open until the rows are built. Rows are ordered newest day
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Data;
using ClosedXML.Excel;
using Jaltatec.Models;
using Microsoft.EntityFrameworkCore;

namespace Jaltatec.Views
{
    /// <summary>
    /// Interaction logic for AccountsView.xaml
    /// </summary>
    public partial class AccountsView : UserControl
    {
        /// <summary>
        /// Derives per-day sales, profit, cash withdrawals, cash in box, closing user and
        /// foreign-currency receipts from the loaded data and from further per-day queries.
        /// </summary>
        private void LoadDailySummaries2()
        {
            (DateTime start, DateTime end) range = GetDateRange();
            using (var db = new OperaPosDbContext())
            {
                // Fetch data from Database
                var invoices = db.InvoiceHeaders.Include(i => i.InvoiceDetails).ThenInclude(d => d.Product)
                    .Where(i => i.Status == "Completed" && i.InvoiceDate >= range.start && i.InvoiceDate <= range.end).ToList();

                // If no account has this code, cashvouchers stays empty and every day's withdrawal
                // amount stays 0.
                var cashAccount = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
                var cashvouchers = new List<Jaltatec.Models.JournalEntry>();
                if (cashAccount != null)
                {
                    // Selects entries with at least one credit line on the cash account. Distinct
                    // keeps an entry with several such lines to one item. Entries referencing
                    // invoice sales or voucher receipts are excluded afterwards.
                    cashvouchers = db.JournalEntryLines
                        .Include(l => l.JournalEntry)
                        .Where(l => l.AccountId == cashAccount.AccountId
                                 && (l.Credit ?? 0) > 0
                                 && l.JournalEntry.EntryDate >= range.start
                                 && l.JournalEntry.EntryDate <= range.end)
                        .Select(l => l.JournalEntry)
                        .Distinct()
                        .Where(j => j.ReferenceType != "Invoice_Sale" && j.ReferenceType != "Voucher_Receipt")
                        .ToList();
                }
                // Only closed shifts are kept, selected by start time within the range.
                var shifts = db.WorkShifts.Include(s => s.User)
                    .Where(s => s.EndTime != null && s.StartTime >= range.start && s.StartTime <= range.end).ToList();
                // Only vouchers of type Receipt count toward the received-vouchers amount.
                var vouchers = db.Vouchers.Where(v => v.VoucherType == "Receipt" && v.VoucherDate >= range.start && v.VoucherDate <= range.end).ToList();

                // Shift dates never add a day. For example, an invoice on the 3rd and vouchers on
                // the 3rd and 5th give [5th, 3rd].
                var allDates = invoices.Select(i => i.InvoiceDate.Value.Date)
                                       .Union(cashvouchers.Select(w => w.EntryDate.Value.Date))
                                       .Union(vouchers.Select(v => v.VoucherDate.Date))
                                       .Distinct().OrderByDescending(d => d).ToList();

                var summaries = new List<DailySummaryModel>();

                foreach (var date in allDates)
                {
                    var daySalesInvoices = invoices.Where(i => i.InvoiceDate.Value.Date == date).ToList();
                    decimal salesVal = daySalesInvoices.Sum(i => i.TotalAmount);
                    // Each detail line contributes (UnitTestPrice - PurchasePrice) × Quantity, for
                    // example (12 - 9) × 4 = 12. This reads the Product loaded by ThenInclude.
                    decimal profitVal = daySalesInvoices.SelectMany(i => i.InvoiceDetails).Sum(d => (d.UnitTestPrice - d.Product.PurchasePrice) * d.Quantity);
                    var dayExpenses = cashvouchers.Where(e => e.EntryDate.Value.Date == date).ToList();
                    decimal expensesVal = 0;
                    if (cashAccount != null)
                    {
                        // Sums only the cash-account credit lines of that day's entries, not the
                        // entries' other lines.
                        expensesVal = db.JournalEntryLines
                       .Where(l => l.AccountId == cashAccount.AccountId
                                && (l.Credit ?? 0) > 0
                                && dayExpenses.Select(e => e.EntryId).Contains(l.EntryId))
                       .Sum(l => l.Credit ?? 0);
                    }
                    // Descriptions are joined with " | ". A day without such entries gets an empty
                    // string.
                    string expensesNote = string.Join(" | ", dayExpenses.Select(w => w.Description));

                    // Picks the latest-ending shift whose end falls on this day. When there is
                    // none, closedBy becomes "-".
                    var dayShifts = shifts.Where(s => s.EndTime != null && s.EndTime.Value.Date == date.Date).OrderByDescending(s => s.EndTime).FirstOrDefault();
                    string closedBy = dayShifts != null && dayShifts.User != null ? dayShifts.User.Username : "-";
                    //الفواتير النقدية
                    decimal cashSalesInvoice = db.InvoicePayments
                        .Where(p => p.PaymentMethod == "Cash"
                            && daySalesInvoices.Select(i => i.InvoiceId).Contains(p.InvoiceId))
                        .Sum(p => p.Amount);
                    // الفواتير الائتمانية
                    decimal creditSalesInvoice = db.InvoicePayments
                        .Where(p => p.PaymentMethod == "Credit"
                            && daySalesInvoices.Select(i => i.InvoiceId).Contains(p.InvoiceId))
                        .Sum(p => p.Amount);
                    //السندات الاعتیادیی
                    decimal recVoucher = vouchers
                        .Where(v => v.VoucherDate.Date == date)
                        .Sum(v => v.Amount);

                    ////اموال واردی بالعملات
                    var foreignGroups = db.InvoicePayments
       .Where(p => p.PaymentDate.Date == date
           && p.CurrencyCode != null
           && p.CurrencyCode != "LOCAL")
       .GroupBy(p => p.CurrencyCode)
       .Select(g => new
       {
           Curr = g.Key,
           Amt = g.Sum(x => x.ForeignAmount)
       })
       .ToList();
                    // Each currency goes on its own line, formatted with up to two decimals, for
                    // example "12.5 USD". When no foreign payment exists, the value is "-".
                    string foreignCurrInfo = foreignGroups.Any()
                        ? string.Join("\n", foreignGroups.Select(f => $"{f.Amt:0.##} {f.Curr}"))
                        : "-";
                    // Credit sales are left out. For example, 500 cash sales + 200 receipts - 150
                    // withdrawals = 550.
                    var totalCashInBox = cashSalesInvoice + recVoucher - expensesVal;
                    summaries.Add(new DailySummaryModel
                        {
                            Date = date,
                            TotalSales = salesVal,
                            CashSalesAmount = cashSalesInvoice,
                            CreditSalesAmount = creditSalesInvoice,
                            ReceivedVouchersAmount = recVoucher,
                            TotalProfit = profitVal,
                            WithdrawalAmount = expensesVal,
                            WithdrawalNotes = expensesNote,
                            CashInBox = totalCashInBox,
                            ClosedBy = closedBy,
                            ForeignCurrenciesInfo = foreignCurrInfo
                            });
                }
                // Replaces the grid's source with the new list. An empty range yields an empty
                // grid.
                dgDailySummary.ItemsSource = summaries;
            }
        }
    }
}
