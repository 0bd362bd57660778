/*
 * Builds one summary row per day for the dgDailySummary grid. It first loads, for the range from
 * GetDateRange, completed sales and returns, journal entries that credit cashAccount, closed
 * shifts and receipt vouchers. It then walks the days newest first. For each day it works out net
 * sales, profit, withdrawals, cash and credit payments, vouchers, cash in box, who closed the day
 * and foreign-currency totals. All of this goes through one context that lives for the whole call,
 * and several of the per-day figures are fresh database queries run inside the loop.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Jaltatec.Views;

public partial class AccountsView : UserControl
{
    private void LoadDailySummaries()
    {
        // Both ends of the range are inclusive and are compared against the full timestamps.
        var range = GetDateRange();
        // The context is disposed when the method returns, and the per-day queries in the loop
        // depend on it, so the loop must stay inside this method.
        using var context = new OperaPosDbContext();

        // Details and products are eager-loaded only for the fallback profit formula used when
        // cogsAccount is null.
        var invoices = context.InvoiceHeaders.Include(i => i.InvoiceDetails).ThenInclude(d => d.Product)
            .Where(i => i.Status == "Completed" && (i.TransactionType == "Sale" || i.TransactionType == "Return") && i.InvoiceDate >= range.Start && i.InvoiceDate <= range.End).ToList();
        
        // If either account code is missing, its variable stays null: expenses stay empty and
        // withdrawals stay zero, or profit falls back to the per-line formula.
        var cashAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
        var cogsAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "5100");
        
        var expenses = new List<JournalEntry>();
        if (cashAccount != null)
        {
            // Distinct keeps an entry with several credit lines on cashAccount from being listed
            // twice; entries referenced as Invoice_Sale or Voucher_Receipt are excluded.
            expenses = context.JournalEntryLines.Include(l => l.JournalEntry)
                .Where(l => l.AccountId == cashAccount.AccountId && l.Credit > 0 && l.JournalEntry.EntryDate >= range.Start && l.JournalEntry.EntryDate <= range.End)
                .Select(l => l.JournalEntry).Distinct()
                .Where(j => j.ReferenceType != "Invoice_Sale" && j.ReferenceType != "Voucher_Receipt")
                .ToList();
        }

        // Shifts are filtered by StartTime but matched to days by EndTime further down.
        var workShifts = context.WorkShifts.Include(s => s.User)
            .Where(s => s.EndTime != null && s.StartTime >= range.Start && s.StartTime <= range.End)
            .ToList();

        var vouchers = context.Vouchers.Where(v => v.VoucherType == "Receipt" && v.VoucherDate >= range.Start && v.VoucherDate <= range.End).ToList();

        // Only days with a completed sale or return, a withdrawal or a receipt voucher get a row,
        // newest first. A day with only a closed shift or only foreign payments is left out.
        var dates = invoices.Select(i => i.InvoiceDate.Value.Date).Union(expenses.Select(w => w.EntryDate.Value.Date)).Union(vouchers.Select(v => v.VoucherDate.Date)).Distinct().OrderByDescending(d => d).ToList();
        var summaries = new List<DailySummaryModel>();

        foreach (var d in dates)
        {
            var daySalesInvoices = invoices.Where(i => i.InvoiceDate.Value.Date == d).ToList();
            // A zero-total invoice counts toward neither sales nor returns.
            decimal dTotal = daySalesInvoices.Where(i => i.TotalAmount > 0).Sum(i => i.TotalAmount);

            var returns = invoices.Where(i => i.InvoiceDate.Value.Date == d && i.TotalAmount < 0).ToList();
            decimal dRet = returns.Sum(i => Math.Abs(i.TotalAmount));

            // Example: invoices of 300, 200 and -50 give dTotal 500, dRet 50 and dNet 450.
            decimal dNet = dTotal - dRet;
            decimal profit = 0;

            // Example: with dNet 450, cogsDebit 300 and cogsReturnCredit 30, netCogs is 270 and
            // profit is 180.
            if (cogsAccount != null)
            {
                var saleInvoiceIds = daySalesInvoices.Select(i => i.InvoiceId).ToList();
                var saleJEntryIds = context.JournalEntries.Where(j => j.ReferenceType == "Invoice_Sale" && j.ReferenceId.HasValue && saleInvoiceIds.Contains(j.ReferenceId.Value)).Select(j => j.EntryId).ToList();
                decimal cogsDebit = context.JournalEntryLines.Where(l => saleJEntryIds.Contains(l.EntryId) && l.AccountId == cogsAccount.AccountId).Sum(l => l.Debit ?? 0);

                var returnInvoiceIds = returns.Select(i => i.InvoiceId).ToList();
                var returnJEntryIds = context.JournalEntries.Where(j => j.ReferenceType == "Invoice_Return" && j.ReferenceId.HasValue && returnInvoiceIds.Contains(j.ReferenceId.Value)).Select(j => j.EntryId).ToList();
                decimal cogsReturnCredit = context.JournalEntryLines.Where(l => returnJEntryIds.Contains(l.EntryId) && l.AccountId == cogsAccount.AccountId).Sum(l => l.Credit ?? 0);

                decimal netCogs = cogsDebit - cogsReturnCredit;
                profit = dNet - netCogs;
            }
            else
            {
                // This sums (UnitTestPrice minus PurchasePrice) times Quantity over every line of
                // every invoice that day, returns included.
                profit = daySalesInvoices.SelectMany(i => i.InvoiceDetails).Sum(d => (d.UnitTestPrice - d.Product.PurchasePrice) * d.Quantity);
            }

            var dExp = expenses.Where(e => e.EntryDate.Value.Date == d).ToList();
            decimal dWith = 0;
            if (cashAccount != null)
            {
                // dWith adds up every credit on cashAccount from that day's selected entries, not
                // only one line per entry.
                dWith = context.JournalEntryLines.Where(l => l.AccountId == cashAccount.AccountId && l.Credit > 0 && dExp.Select(e => e.EntryId).Contains(l.EntryId)).Sum(l => l.Credit ?? 0);
            }

            // The notes are an empty string when the day has no such entries.
            string dNotes = string.Join(" | ", dExp.Select(w => w.Description));
            var lastShift = workShifts.Where(s => s.EndTime?.Date == d).OrderByDescending(s => s.EndTime).FirstOrDefault();
            // The closer is the user of the latest shift ending that day, or "-" when there is no
            // such shift or it has no user.
            string dClosedBy = lastShift?.User != null ? lastShift.User.Username : "-";

            decimal dCash = context.InvoicePayments.Where(px => px.PaymentMethod == "Cash" && daySalesInvoices.Select(inv => inv.InvoiceId).Contains(px.InvoiceId)).Sum(px => px.Amount);
            decimal dCredit = context.InvoicePayments.Where(px => px.PaymentMethod == "Credit" && daySalesInvoices.Select(inv => inv.InvoiceId).Contains(px.InvoiceId)).Sum(px => px.Amount);
            decimal dVoucher = vouchers.Where(v => v.VoucherDate.Date == d).Sum(v => v.Amount);

            // Foreign payments are selected by their own PaymentDate, not by invoice date, and
            // null or LOCAL currency codes are skipped.
            var foreignGroups = context.InvoicePayments.Where(px => px.PaymentDate.Date == d && px.CurrencyCode != null && px.CurrencyCode != "LOCAL")
                .GroupBy(px => px.CurrencyCode)
                .Select(gpx => new { Curr = gpx.Key, Amt = gpx.Sum(x => x.ForeignAmount) })
                .ToList();

            // Each currency gets one line, with the amount shown to at most two decimals.
            string dForInfo = foreignGroups.Any() ? string.Join("\n", foreignGroups.Select(f => $"{f.Amt:0.##} {f.Curr}")) : "-";

            // Example: cash 400 plus vouchers 100 minus withdrawals 50 gives 450.
            decimal dCashInBox = dCash + dVoucher - dWith;

            summaries.Add(new DailySummaryModel { Date = d, TotalSales = dNet, CashSalesAmount = dCash, CreditSalesAmount = dCredit, ReceivedVouchersAmount = dVoucher, TotalProfit = profit, WithdrawalAmount = dWith, WithdrawalNotes = dNotes, CashInBox = dCashInBox, ClosedBy = dClosedBy, ForeignCurrenciesInfo = dForInfo });
        }

        // Each call binds a new list, replacing any rows shown before.
        dgDailySummary.ItemsSource = summaries;
    }
}
