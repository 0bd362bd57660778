/*
 * Closes the cashier's open shift and prints its closing report. On opening, the window loads the
 * shift named by ShiftManager and shows its cash figures, including the cash expected in the
 * drawer. As the cashier types the counted cash, the window shows the difference from that
 * expected cash. Closing saves the counted cash and marks the shift closed, starts a background
 * sync, gathers the report figures from the same database context, then prints. _expectedCash is
 * computed once at load, and both the difference display and the printed report reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;
using Jaltatec.Models;
using Jaltatec.Properties;
using Jaltatec.Services;

namespace Jaltatec.Views
{
    public partial class CloseShiftWindow : Window
    {
        /// <summary>
        /// Loaded from its own short-lived context in LoadShiftData; the close handler reads only
        /// its ShiftId and re-fetches the row to update it.
        /// </summary>
        private WorkShift _currentShift;
        /// <summary>
        /// Starting cash plus cash sales minus cash withdrawals, fixed at load time. For example,
        /// 500 + 1200 - 300 gives 1400.
        /// </summary>
        private decimal _expectedCash;

        public CloseShiftWindow()
        {
            InitializeComponent();
            // Runs from the constructor, so every figure is read once when the window is built and
            // is not refreshed while it stays open.
            LoadShiftData();
        }

        private void LoadShiftData()
        {
            // With no open shift, the window shows an error and closes itself before touching the
            // database.
            if (ShiftManager.CurrentShift == null)
            {
                MessageBox.Show("لا توجد وردية مفتوحة!", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            using (var db = new OperaPosDbContext())
            {
                // جلب بيانات الوردية
                _currentShift = db.WorkShifts.Find(ShiftManager.CurrentShift.ShiftId);

                // حساب المصروفات (من شجرة الحسابات - حسابات مرتبطة بالصناديق)
                // يجب أن يكون هناك حساب للصندوق (مثلاً 1110) والمسحوبات تنقص من حركته النقدية في هذه الفترة.
                var cashAccountId = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110")?.AccountId;
                // Stays zero when no account has code 1110, so the expected cash then ignores
                // withdrawals.
                decimal totalWithdrawals = 0;

                if (cashAccountId.HasValue)
                {
                    // Sums the credit side of cash-account lines from Withdrawal or EXPENSE
                    // journal entries whose ReferenceId is this shift's id.
                    totalWithdrawals = db.JournalEntryLines
                        .Include(l => l.JournalEntry)
                        .Where(l => l.JournalEntry.ReferenceId == _currentShift.ShiftId 
                                 && (l.JournalEntry.ReferenceType == "Withdrawal" || l.JournalEntry.ReferenceType == "EXPENSE")
                                 && l.AccountId == cashAccountId.Value 
                                 && l.Credit > 0)
                        .Sum(l => l.Credit ?? 0);
                }

                // المتوقع في الدرج = رصيد أول المدة (السيولة) + المبيعات النقدية - المسحوبات النقدية
                _expectedCash = _currentShift.StartingCash + _currentShift.TotalCashSales - totalWithdrawals;

                // عرض
                lblStartCash.Text = $"{App.CurrencySymbol} {_currentShift.StartingCash:N2}";
                lblCashSales.Text = $"{App.CurrencySymbol} {_currentShift.TotalCashSales:N2}";
                lblCardSales.Text = $"{App.CurrencySymbol} {_currentShift.TotalCardSales:N2}";
                lblExpenses.Text = $"{App.CurrencySymbol} {totalWithdrawals:N2}";
                lblExpectedCash.Text = $"{App.CurrencySymbol} {_expectedCash:N2}";

                // حساب العملات الأجنبية وعرضها
                // Only this cashier's payments since the shift opened, as in the report's other totals.
                var foreignPayments = db.InvoicePayments
                    .Where(p => p.Invoice.UserId == _currentShift.UserId && p.PaymentDate >= _currentShift.StartTime && p.CurrencyCode != null && p.CurrencyCode != "LOCAL")
                    .GroupBy(p => p.CurrencyCode)
                    .Select(g => new { Currency = g.Key, TotalForeign = g.Sum(x => x.ForeignAmount), TotalLocalEquiv = g.Sum(x => x.Amount) })
                    .ToList();

                // With no foreign payments the label keeps the text it already had; the close
                // handler later compares against that text.
                if (foreignPayments.Any())
                {
                    string foreignText = "";
                    foreach (var fp in foreignPayments)
                    {
                        // Each currency gets one line. "0.##" drops trailing zeros, so 12.50
                        // prints as 12.5.
                        foreignText += $"{fp.TotalForeign:0.##} {fp.Currency} (يعادل: {fp.TotalLocalEquiv:N2} محلي)\n";
                    }
                    lblForeignCurrencies.Text = foreignText.TrimEnd('\n');
                }
            }
        }

        /// <summary>
        /// Text that fails to parse leaves the previous difference and colour unchanged. For
        /// example, 1350 against an expected 1400 shows -50.00 in red.
        /// </summary>
        private void TxtActualCash_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (decimal.TryParse(txtActualCash.Text, out decimal actual))
            {
                decimal diff = actual - _expectedCash;
                lblDifference.Text = $"{App.CurrencySymbol} {diff:N2}";

                if (diff < 0) lblDifference.Foreground = System.Windows.Media.Brushes.Red;
                else if (diff > 0) lblDifference.Foreground = System.Windows.Media.Brushes.LightGreen;
                else lblDifference.Foreground = System.Windows.Media.Brushes.White;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Blocks any typed chunk containing a character other than a digit or a dot; parsing
            // is still checked later by TryParse.
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        private void BtnCloseShift_Click(object sender, RoutedEventArgs e)
        {
            // Closing needs a parseable counted amount; otherwise nothing is saved.
            if (!decimal.TryParse(txtActualCash.Text, out decimal actualCash))
            {
                MessageBox.Show("الرجاء إدخال المبلغ الفعلي الموجود في الدرج.", "تنبيه");
                return;
            }

            using (var db = new OperaPosDbContext())
            {
                // Re-fetched so the update is tracked by this context. If the row is gone, nothing
                // is saved or printed, but the shift is still cleared below.
                var shift = db.WorkShifts.Find(_currentShift.ShiftId);
                if (shift != null)
                {
                    shift.ClosingCashDeclared = actualCash;
                    shift.EndTime = DateTime.Now;
                    shift.Status = "Closed";
                    shift.IsSynced = false; // تعليم الوردية للمزامنة
                    // Saved before the sync starts, so the sync can see the row flagged as
                    // unsynced.
                    db.SaveChanges();

                    // مزامنة في الخلفية
                    _ = Task.Run(async () => { try { await new DataSyncService().SyncUnsavedDataAsync(); } catch {} });

                    // --- 1. حساب المبيعات داخل الوردية ---
                    var invoicesInShift = db.InvoiceDetails.Include(d => d.Invoice).Include(d => d.Product)
                        .Where(d => d.Invoice.UserId == shift.UserId
                                 && d.Invoice.InvoiceDate >= shift.StartTime
                                 && d.Invoice.Status == "Completed"
                                 && (d.Invoice.TransactionType == "Sale" || d.Invoice.TransactionType == "Return"))
                        .GroupBy(d => d.Product.ProductName)
                        .Select(g => new SoldItemReportItem
                        {
                            ProductName = g.Key,
                            Quantity = g.Sum(x => x.Quantity),
                            Total = g.Sum(x => x.TotalPrice ?? 0)
                        }).Where(x => x.Quantity != 0).ToList();

                    // --- 2. حساب المبيعات الآجلة والمرتجعات ---
                    var totalCreditSales = db.InvoicePayments.Include(p => p.Invoice)
                        .Where(p => p.Invoice.UserId == shift.UserId && p.PaymentDate >= shift.StartTime 
                                 && p.Invoice.Status == "Completed" && p.PaymentMethod == "Credit")
                        .Sum(p => p.Amount);

                    // Math.Abs makes each return count as a positive amount whatever sign its
                    // total carries.
                    var totalReturns = db.InvoiceHeaders
                        .Where(i => i.UserId == shift.UserId && i.InvoiceDate >= shift.StartTime 
                                 && i.Status == "Completed" && i.TransactionType == "Return")
                        .Sum(i => Math.Abs(i.TotalAmount));

                    // --- 3. حساب المسحوبات النقدية ---
                    var cashAccountId = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110")?.AccountId;
                    // Stays empty, and the total stays zero, when no account has code 1110.
                    var withdrawals = new List<WithdrawalReportItem>();
                    decimal totalWithdrawals = 0;

                    if (cashAccountId.HasValue)
                    {
                        withdrawals = db.JournalEntryLines
                            .Include(l => l.JournalEntry)
                            .Where(l => l.JournalEntry.ReferenceId == shift.ShiftId 
                                     && (l.JournalEntry.ReferenceType == "Withdrawal" || l.JournalEntry.ReferenceType == "EXPENSE")
                                     && l.AccountId == cashAccountId.Value 
                                     && l.Credit > 0)
                            .Select(l => new WithdrawalReportItem
                            {
                                Description = l.JournalEntry.Description,
                                Amount = l.Credit ?? 0
                            }).ToList();
                        
                        // Summed in memory from the listed lines, so the printed total always
                        // matches the printed rows.
                        totalWithdrawals = withdrawals.Sum(w => w.Amount);
                    }

                    // --- 4. الطباعة ---
                    string cashierName = App.CurrentUser != null ? App.CurrentUser.Username : "كاشير";
                    // When the label still shows the placeholder text, "-" is printed in place of
                    // the foreign-currency section.
                    string foreignText = lblForeignCurrencies.Text == "لا توجد دفعات أجنبية" ? "-" : lblForeignCurrencies.Text;

                    PrintShiftReport(shift, cashierName, _expectedCash, actualCash, totalWithdrawals, totalCreditSales, totalReturns, invoicesInShift, withdrawals, foreignText);
                }
            }

            // The shift is already saved as closed, so it is cleared even if printing was
            // cancelled or failed.
            ShiftManager.CurrentShift = null;
            MessageBox.Show("تم إغلاق الوردية بنجاح وتم تحضير تقرير الإغلاق.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }

        private void PrintShiftReport(WorkShift shift, string cashierName, decimal expectedCash, decimal actualCash, decimal totalWithdrawals, decimal creditSales, decimal totalReturns, List<SoldItemReportItem> soldItems, List<WithdrawalReportItem> withdrawals, string foreignCurrenciesText)
        {
            try
            {
                // The configured default printer is used without a dialog. If it is not set or its
                // queue cannot be found, the print dialog is shown instead.
                PrintDialog printDlg = new PrintDialog();
                bool silentPrinted = false;
                string defaultPrinter = Properties.Settings.Default.DefaultPrinter;
                if (!string.IsNullOrEmpty(defaultPrinter))
                {
                    try
                    {
                        // The queue keeps its own handle, so the server is released here.
                        using var printServer = new LocalPrintServer();
                        printDlg.PrintQueue = printServer.GetPrintQueue(defaultPrinter);
                        silentPrinted = true;
                    }
                    catch { silentPrinted = false; }
                }
                if (!silentPrinted)
                {
                    // Cancelling the dialog skips both the cash drawer and the report.
                    if (printDlg.ShowDialog() != true) return;
                }
                // Opens the drawer on the chosen printer's queue before the report is built and
                // printed.
                CashDrawer.Open(printDlg.PrintQueue.FullName);

                ShiftReportTemplate report = new ShiftReportTemplate();
                report.SetData(shift, cashierName, expectedCash, actualCash, totalWithdrawals, creditSales, totalReturns, soldItems, withdrawals, foreignCurrenciesText);
                
                // Measured at the printable width with unlimited height, so the report grows to
                // fit its rows.
                report.Measure(new Size(printDlg.PrintableAreaWidth, double.PositiveInfinity));
                // Arranging at the measured size gives the visual its layout, which PrintVisual
                // needs to render it.
                report.Arrange(new Rect(new Point(0, 0), report.DesiredSize));

                printDlg.PrintVisual(report, $"Z-Report Shift #{shift.ShiftId}");
            }
            catch (Exception ex)
            {
                // Any printing error is shown only as a warning; the shift stays closed.
                MessageBox.Show("حدث خطأ أثناء طباعة التقرير: " + ex.Message, "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
