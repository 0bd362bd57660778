/*
 * Builds and shows an income statement from every journal entry line in the database.
 * GenerateIncomeStatement sums debits and credits per account, then sorts accounts into revenues,
 * cost of goods sold and operating expenses by the first digits of their codes.
 * LoadIncomeStatement binds those lists and totals to the named XAML elements and colours the net
 * income box by its sign. Loading runs once, when the control is constructed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class IncomeStatementUserControl : UserControl
    {
        public IncomeStatementUserControl()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the named elements it fills only exist once
            // the XAML has loaded.
            LoadIncomeStatement();
        }

        private void LoadIncomeStatement()
        {
            try
            {
                // No dates are passed, so both bounds are null and no lines are filtered out by
                // date.
                var report = GenerateIncomeStatement();

                icRevenues.ItemsSource = report.Revenues;
                icCOGS.ItemsSource = report.CostOfGoodsSold;
                icExpenses.ItemsSource = report.OperatingExpenses;

                txtTotalRevenues.Text = report.TotalRevenues.ToString("N2");
                txtTotalCOGS.Text = report.TotalCOGS.ToString("N2");
                txtGrossProfit.Text = report.GrossProfit.ToString("N2");
                txtTotalExpenses.Text = report.TotalExpenses.ToString("N2");

                txtNetIncomeLabel.Text = report.NetIncomeLabel + ":";
                // The amount is shown without its sign, so a loss is shown only by the label and
                // the red colours.
                txtNetIncome.Text = Math.Abs(report.NetIncome).ToString("N2");

                // A net income of exactly zero counts as a profit and gets the green colours.
                if (report.NetIncome >= 0)
                {
                    brdNetIncome.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B2A1F"));
                    brdNetIncome.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C851"));
                    txtNetIncome.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C851"));
                }
                else
                {
                    brdNetIncome.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A1B1B"));
                    brdNetIncome.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4444"));
                    txtNetIncome.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4444"));
                }
            }
            catch (Exception ex)
            {
                // Any exception ends up here, and elements filled before the failure keep their
                // new values.
                MessageBox.Show("حدث خطأ أثناء تحميل قائمة الدخل: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private IncomeStatementResult GenerateIncomeStatement(DateTime? startDate = null, DateTime? endDate = null)
        {
            var result = new IncomeStatementResult();

            using (var db = new OperaPosDbContext())
            {
                // A null bound removes that side of the filter, and both bounds are inclusive.
                var linesQuery = db.JournalEntryLines
                    .Where(l => (!startDate.HasValue || l.JournalEntry.EntryDate >= startDate) &&
                                (!endDate.HasValue || l.JournalEntry.EntryDate <= endDate));

                // Null debit or credit amounts count as zero, and ToList runs the query so that
                // grouping happens in memory.
                var linesWithAccounts = linesQuery.Select(l => new { l.Account.AccountCode, l.Account.AccountName, Debit = l.Debit ?? 0m, Credit = l.Credit ?? 0m }).ToList();

                // Lines are grouped by code and name together, so one code with two different
                // names gives two rows.
                var grouped = linesWithAccounts.GroupBy(l => new { l.AccountCode, l.AccountName })
                    .Select(g => new { Code = g.Key.AccountCode, Name = g.Key.AccountName, TotalDebit = g.Sum(x => x.Debit), TotalCredit = g.Sum(x => x.Credit) }).ToList();

                // الإيرادات (Revenues - كود 4)
                foreach (var acc in grouped.Where(a => a.Code.StartsWith("4")).OrderBy(a => a.Code))
                {
                    // Revenue balances are credit minus debit, for example credit 1000 and debit
                    // 200 give 800. Expense balances below are the reverse.
                    decimal balance = acc.TotalCredit - acc.TotalDebit;
                    // Accounts with a zero balance are left out. Negative balances are kept and
                    // lower the total.
                    if (balance != 0)
                    {
                        result.Revenues.Add(new IncomeStatementItem { AccountName = acc.Name, Amount = balance });
                        result.TotalRevenues += balance;
                    }
                }

                // تكلفة المبيعات (COGS - كود 51)
                foreach (var acc in grouped.Where(a => a.Code.StartsWith("51")).OrderBy(a => a.Code))
                {
                    decimal balance = acc.TotalDebit - acc.TotalCredit;
                    if (balance != 0)
                    {
                        result.CostOfGoodsSold.Add(new IncomeStatementItem { AccountName = acc.Name, Amount = balance });
                        result.TotalCOGS += balance;
                    }
                }

                // المصاريف التشغيلية (Expenses - كود 5 ما عدا 51)
                foreach (var acc in grouped.Where(a => a.Code.StartsWith("5") && !a.Code.StartsWith("51")).OrderBy(a => a.Code))
                {
                    decimal balance = acc.TotalDebit - acc.TotalCredit;
                    if (balance != 0)
                    {
                        result.OperatingExpenses.Add(new IncomeStatementItem { AccountName = acc.Name, Amount = balance });
                        result.TotalExpenses += balance;
                    }
                }

                // For example, revenues 1000, cost of goods sold 400 and expenses 700 give a gross
                // profit of 600 and a net income of -100. That gets the loss label and is shown as
                // 100.00.
                result.GrossProfit = result.TotalRevenues - result.TotalCOGS;
                result.NetIncome = result.GrossProfit - result.TotalExpenses;
                result.NetIncomeLabel = result.NetIncome >= 0 ? "صافي الربح" : "صافي الخسارة";
            }

            return result;
        }
    }
}
