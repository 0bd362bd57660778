/*
 * Code-behind for an accounts dashboard that sums journal entry lines into sales, gross profit,
 * expenses, net profit and cash balance for a single chosen day. The constructor runs a cloud
 * backup status check, sets the date picker to today and calls RefreshData. RefreshData is also
 * what the search button calls, and it recomputes the totals and then reloads the transaction,
 * shift and daily lists. Each total opens its own database context and reads the day bounds from
 * GetDateRange.
 */
using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class AccountsView : UserControl
    {
        /// <summary>
        /// Holds the Tag text of the most recently checked filter radio button and starts as "All".
        /// </summary>
        private string _currentFilter = "All";

        public AccountsView()
        {
            InitializeComponent();
            CheckCloudBackupStatus();
            dpFilterDate.SelectedDate = DateTime.Today;
            RefreshData();
        }

        // Passes the wheel event on to the parent so the outer view scrolls
        private void InnerDataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Marking the event handled stops the inner grid from scrolling itself, and the
                // copy raised on the parent lets the outer view scroll instead; if the parent is
                // not a UIElement, the wheel movement is dropped.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };

                // Raise the event on the parent element
                var parent = ((Control)sender).Parent as UIElement;
                parent?.RaiseEvent(eventArg);
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) => RefreshData();

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag != null)
            {
                _currentFilter = rb.Tag.ToString();
                // Reloading waits until the control is loaded, so a Checked event raised while the
                // XAML is still being built only records the filter.
                if (this.IsLoaded) LoadRecentTransactions();
            }
        }

        private void BtnAdvancedReports_Click(object sender, RoutedEventArgs e)
        {
            var reportsWindow = new AdvancedReportsWindow();
            reportsWindow.ShowDialog();
        }

        private void RefreshData()
        {
            CalculateFinancials();
            LoadRecentTransactions();
            LoadShiftSummaries();
            LoadDailySummaries();
        }

        private (DateTime Start, DateTime End) GetDateRange()
        {
            // With no date picked, today is used, so the range is never empty.
            DateTime filterDate = dpFilterDate.SelectedDate ?? DateTime.Today;
            DateTime start = filterDate.Date;
            // Both bounds are inclusive and cover one whole day: 5 March gives 00:00:00 through
            // 23:59:59.9999999.
            DateTime end = start.AddDays(1).AddTicks(-1);
            return (start, end);
        }

        private void CalculateFinancials()
        {
            var (startDate, endDate) = GetDateRange();

            using (var db = new OperaPosDbContext())
            {
                // Sales: all revenue accounts (4xxx)
                var revenueAccountIds = db.Accounts
                    .Where(a => a.AccountCode.StartsWith("4"))
                    .Select(a => a.AccountId)
                    .ToList();

                decimal totalSales = 0;
                // If no account code starts with "4", the query is skipped and sales stay 0.
                if (revenueAccountIds.Any())
                {
                    totalSales = db.JournalEntryLines
                        .Where(l => revenueAccountIds.Contains(l.AccountId) &&
                                   l.JournalEntry.EntryDate >= startDate &&
                                   l.JournalEntry.EntryDate <= endDate)
                        .Sum(l => (l.Credit ?? 0) - (l.Debit ?? 0));
                }

                txtTotalSales.Text = $"{App.CurrencySymbol} {totalSales:N2}";

                // Gross Profit = Sales - Cost of goods sold (51xx)
                var cogsAccountIds = db.Accounts
                    .Where(a => a.AccountCode.StartsWith("51"))
                    .Select(a => a.AccountId)
                    .ToList();

                decimal cogs = 0;
                if (cogsAccountIds.Any())
                {
                    cogs = db.JournalEntryLines
                        .Where(l => cogsAccountIds.Contains(l.AccountId) &&
                                   l.JournalEntry.EntryDate >= startDate &&
                                   l.JournalEntry.EntryDate <= endDate)
                        .Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0));
                }

                decimal grossProfit = totalSales - cogs;
                txtGrossProfit.Text = $"{App.CurrencySymbol} {grossProfit:N2}";

                // Expenses from 5xxx accounts excluding COGS (51xx)
                var expenseAccountIds = db.Accounts
                    .Where(a => a.AccountCode.StartsWith("5") && !a.AccountCode.StartsWith("51"))
                    .Select(a => a.AccountId)
                    .ToList();

                decimal expenses = 0;
                if (expenseAccountIds.Any())
                {
                    expenses = db.JournalEntryLines
                        .Where(l => expenseAccountIds.Contains(l.AccountId) &&
                                   l.JournalEntry.EntryDate >= startDate &&
                                   l.JournalEntry.EntryDate <= endDate)
                        .Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0));
                }

                txtTotalExpenses.Text = $"{App.CurrencySymbol} {expenses:N2}";

                // Net Profit = Gross Profit - operational expenses (not COGS)
                decimal net = grossProfit - expenses;
                txtNetProfit.Text = $"{App.CurrencySymbol} {net:N2}";
                // A net of exactly zero is shown in green.
                txtNetProfit.Foreground = net >= 0 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen) :
                                                   new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);

                // Cash Balance = Total Debits - Total Credits for Cash account
                var cashId = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110")?.AccountId;

                decimal cashBalance = 0;
                if (cashId != null)
                {
                    // Calculate Cash balance as (Total Debits - Total Credits)
                    var cashDebit = db.JournalEntryLines
                        .Where(l => l.AccountId == cashId)
                        .Sum(l => l.Debit ?? 0);

                    var cashCredit = db.JournalEntryLines
                        .Where(l => l.AccountId == cashId)
                        .Sum(l => l.Credit ?? 0);

                    // Cash = Debits - Credits (since Cash is an asset account)
                    cashBalance = cashDebit - cashCredit;
                }

                txtCashBalance.Text = $"{App.CurrencySymbol} {cashBalance:N2}";
            }
        }
    }
}
