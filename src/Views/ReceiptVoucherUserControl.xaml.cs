/*
 * Runs the receipt voucher screen. It loads active customers and the 50 newest receipt vouchers,
 * and it shows the chosen customer's balance on account 1130. Saving writes a voucher and a
 * two-line journal entry in one transaction, and adds cash receipts to the open shift. After the
 * commit it starts a background sync, prints the voucher, resets the inputs and reloads. The
 * payment-method panel is only shown in wholesale mode; otherwise every receipt is recorded as
 * Cash.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Printing;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class ReceiptVoucherUserControl : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first so the named controls that LoadData fills already
        /// exist.
        /// </summary>
        public ReceiptVoucherUserControl()
        {
            InitializeComponent();
            LoadData();
        }

        /// <summary>
        /// Refills the customer list and the voucher grid from a fresh context, and is called again
        /// after each save. It only ever sets the advanced panel to Visible and never collapses it.
        /// </summary>
        private void LoadData()
        {
            using (var context = new OperaPosDbContext())
            {
                cmbCustomers.ItemsSource = context.Customers.Where(c => c.IsActive).ToList();
                
                // Customer is loaded eagerly because the context is disposed before the grid reads
                // the vouchers.
                dgVouchers.ItemsSource = context.Vouchers
                    .Include(v => v.Customer)
                    .Where(v => v.VoucherType == "Receipt")
                    .OrderByDescending(v => v.VoucherId)
                    .Take(50)
                    .ToList();

                // Check if we are in a wholesale environment
                var settings = context.AppSettings.FirstOrDefault();
                // A missing settings row counts as not wholesale, so the panel keeps the
                // visibility it was given in XAML.
                if (settings != null && settings.IsWholesale)
                {
                    panelAdvancedPayments.Visibility = Visibility.Visible;
                }
            }
            
            // The due date is reset to today on every reload, including the reload after each
            // save.
            dpDueDate.SelectedDate = DateTime.Now; // Default to today
        }

        /// <summary>
        /// Can fire during InitializeComponent before gridCheckDetails exists, hence the null
        /// guard. With no selection or a null Tag the method counts as Cash, and a Tag other than
        /// the three known ones leaves the controls unchanged.
        /// </summary>
        private void CmbPaymentMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridCheckDetails == null) return; // Not initialized yet
            
            string method = "Cash";
            if (cmbPaymentMethod.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                method = item.Tag.ToString()!;
            }

            if (method == "Cash")
            {
                gridCheckDetails.Visibility = Visibility.Collapsed;
            }
            else if (method == "Bank")
            {
                gridCheckDetails.Visibility = Visibility.Visible;
                // A bank transfer uses the reference box but has no due date; only cheques show
                // it.
                panelDueDate.Visibility = Visibility.Collapsed;
                lblRefNumber.Text = "رقم الحوالة البنكية:";
            }
            else if (method == "Check")
            {
                gridCheckDetails.Visibility = Visibility.Visible;
                panelDueDate.Visibility = Visibility.Visible;
                lblRefNumber.Text = "رقم الشيك:";
            }
        }

        private void cmbCustomers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is an int only while a customer is selected. The debt is the sum of
            // debit minus credit on this customer's lines in account 1130, with nulls counted as
            // 0. For example, a 500 debit and a 200 receipt credit give 300.00.
            if (cmbCustomers.SelectedValue is int customerId)
            {
                using (var context = new OperaPosDbContext())
                {
                    var debt = context.JournalEntryLines
                        .Where(l => l.CustomerId == customerId && l.Account.AccountCode == "1130")
                        .Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0));

                    txtCurrentDebt.Text = $"{App.CurrencySymbol} {debt:N2}";
                }
            }
            else
            {
                // The cleared state shows no currency symbol.
                txtCurrentDebt.Text = "0.00";
            }
        }

        /// <summary>
        /// The order is shift check, input validation, then a single transaction for the accounts,
        /// voucher, journal entry and shift total; printing and the reload happen only after the
        /// commit.
        /// </summary>
        private void BtnSaveVoucher_Click(object sender, RoutedEventArgs e)
        {
            // 1. Check for an open shift
            if (ShiftManager.CurrentShift == null)
            {
                // If ShiftManager has no current shift loaded, it falls back to asking whether the
                // user has an open shift; with no logged-in user, saving is blocked.
                if (App.CurrentUser == null || !ShiftManager.HasOpenShift(App.CurrentUser.UserId))
                {
                    MessageBox.Show("لا يمكن تسديد دفعات نقدية بدون فتح وردية عمل!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // 2. Validate Input
            if (cmbCustomers.SelectedValue == null)
            {
                MessageBox.Show("الرجاء اختيار العميل أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsing uses the current culture; empty text, non-numbers, zero and negative amounts
            // are rejected.
            if (!decimal.TryParse(txtAmount.Text, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("الرجاء إدخال مبلغ صحيح أكبر من الصفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The casts rely on the null check above and on the combo being bound to a list of
            // Customer.
            int customerId = (int)cmbCustomers.SelectedValue;
            string customerName = ((Customer)cmbCustomers.SelectedItem).CustomerName;
            string paymentMethod = "Cash";
            
            // When the panel is hidden, the combo is ignored and the method stays Cash.
            if (panelAdvancedPayments.Visibility == Visibility.Visible && cmbPaymentMethod.SelectedItem is ComboBoxItem item)
            {
                paymentMethod = item.Tag.ToString()!;
            }

            using (var context = new OperaPosDbContext())
            {
                using (var transaction = context.Database.BeginTransaction())
                {
                    // Lets the catch tell a failure before the commit, which is rolled back, from
                    // one after it, where the voucher is already stored.
                    bool committed = false;
                    try
                    {
                        var customerAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1130"); // Debt
                        Account? paymentAccount = null;

                        if (paymentMethod == "Cash")
                        {
                            paymentAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1110"); // Cash Box
                        }
                        else if (paymentMethod == "Bank")
                        {
                            paymentAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1120"); // Bank
                        }
                        else if (paymentMethod == "Check")
                        {
                            paymentAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1140"); // Checks
                            // If account 1140 is missing it is created under 1100, or with no
                            // parent if 1100 is absent. SaveChanges runs here to get its
                            // AccountId, still inside the transaction, so a later failure removes
                            // it too.
                            if (paymentAccount == null)
                            {
                                // Auto-create checks account if missing
                                var parentAcc = context.Accounts.FirstOrDefault(a => a.AccountCode == "1100"); // Assets
                                paymentAccount = new Account { AccountCode = "1140", AccountName = "شيكات وأوراق قبض", AccountType = "Asset", Level = 3, ParentAccountId = parentAcc?.AccountId, Balance = 0 };
                                context.Accounts.Add(paymentAccount);
                                context.SaveChanges();
                            }
                        }

                        // Any other method leaves paymentAccount null, so the throw rolls
                        // everything back.
                        if (paymentAccount == null || customerAccount == null)
                        {
                            throw new Exception("حساب الدفع غير موجود في شجرة الحسابات.");
                        }

                        // 3. Create Voucher
                        var voucherEntity = new Voucher
                        {
                            VoucherType = "Receipt",
                            VoucherDate = DateTime.Now,
                            Amount = amount,
                            Notes = txtNotes.Text.Trim(),
                            CustomerId = customerId,
                            UserId = App.CurrentUser != null ? App.CurrentUser.UserId : 1,
                            
                            // Advanced Payment Fields
                            PaymentMethod = paymentMethod,
                            BankName = paymentMethod != "Cash" ? txtBankName.Text.Trim() : null,
                            CheckNumber = paymentMethod != "Cash" ? txtCheckNumber.Text.Trim() : null,
                            DueDate = paymentMethod == "Check" ? dpDueDate.SelectedDate : null
                        };

                        context.Vouchers.Add(voucherEntity);
                        // Saved first so the generated VoucherId can go into the entry's
                        // description and ReferenceId.
                        context.SaveChanges();

                        // 4. Create Balanced Journal Entry
                        var entry = new JournalEntry
                        {
                            EntryDate = DateTime.Now,
                            Description = $"سند قبض رقم #{voucherEntity.VoucherId} - العميل: {customerName}",
                            ReferenceId = voucherEntity.VoucherId,
                            ReferenceType = "Voucher_Receipt"
                        };
                        context.JournalEntries.Add(entry);
                        // Saved to get EntryId for the two lines. For an amount of 200 in cash,
                        // 1110 is debited 200 and 1130 is credited 200 with this CustomerId, which
                        // lowers the debt shown by the customer handler by 200.
                        context.SaveChanges();

                        // Line 1: Debit Payment Account / (The money comes in)
                        context.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = entry.EntryId,
                            AccountId = paymentAccount.AccountId,
                            Debit = amount,
                            Credit = 0
                        });

                        // Line 2: Credit Customer Account (The debt decreases)
                        context.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = entry.EntryId,
                            AccountId = customerAccount.AccountId,
                            CustomerId = customerId,
                            Debit = 0,
                            Credit = amount
                        });

                        // Update relations
                        voucherEntity.JournalEntryId = entry.EntryId;

                        // Update Active Shift Total if Cash
                        if (paymentMethod == "Cash" && ShiftManager.CurrentShift != null)
                        {
                            // Only cash receipts count toward the shift. The shift is loaded
                            // through this context so the next SaveChanges stores the new total.
                            var activeShift = context.WorkShifts.Find(ShiftManager.CurrentShift.ShiftId);
                            if (activeShift != null)
                            {
                                activeShift.TotalCashSales += amount;
                            }
                        }

                        // This save writes both journal lines, the voucher's JournalEntryId and
                        // the shift total together before the commit.
                        context.SaveChanges();
                        transaction.Commit();
                        committed = true;

                        // Started without awaiting, so the UI carries on; any sync exception is
                        // swallowed.
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try { await new Jaltatec.Services.DataSyncService().SyncUnsavedDataAsync(); }
                            catch { /* ignore sync errors */ }
                        });

                        // Print directly
                        PrintVoucher(voucherEntity.VoucherId, voucherEntity.VoucherDate, customerName, amount, voucherEntity.Notes, paymentMethod, voucherEntity.BankName, voucherEntity.CheckNumber, voucherEntity.DueDate);

                        // Reset & Reload
                        txtAmount.Clear();
                        // The notes box is put back to its default text, not emptied.
                        txtNotes.Text = "دفعة من الحساب";
                        txtBankName.Clear();
                        txtCheckNumber.Clear();
                        // Reloads the lists, then calls the debt handler directly; it uses neither
                        // sender nor args, so passing null is harmless.
                        LoadData();
                        cmbCustomers_SelectionChanged(null, null); // Refresh debt display

                        MessageBox.Show("تم حفظ وطباعة السند بنجاح!", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // Rolls back the voucher, the entry and any auto-created cheque account
                        // together. After the commit only the reload failed; the voucher stays.
                        if (!committed) transaction.Rollback();
                        // The prefix tells the user the voucher was saved when the failure came
                        // after the commit.
                        MessageBox.Show((committed ? "تم حفظ السند، لكن " : "") + "حدث خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the saved default printer if it can be found; otherwise it shows the print dialog,
        /// and cancelling it skips both the cash drawer and the print. Its errors appear only as a
        /// warning, so a print failure never undoes a saved voucher.
        /// </summary>
        private void PrintVoucher(int voucherId, DateTime date, string customerName, decimal amount, string? notes, string paymentMethod, string? bankName, string? checkNumber, DateTime? dueDate)
        {
            try
            {
                PrintDialog printDialog = new PrintDialog();
                string savedPrinter = Jaltatec.Properties.Settings.Default.DefaultPrinter;
                bool printerFound = false;

                if (!string.IsNullOrEmpty(savedPrinter))
                {
                    try
                    {
                        using LocalPrintServer printServer = new LocalPrintServer();
                        // If the saved name cannot be resolved, this throws, printerFound stays
                        // false and the dialog is shown instead.
                        printDialog.PrintQueue = printServer.GetPrintQueue(savedPrinter);
                        printerFound = true;
                    }
                    catch  { }
                }

                if (!printerFound)
                {
                    if (printDialog.ShowDialog() != true) return;
                }

                    // The drawer is opened on the chosen queue for every printed voucher, whatever
                    // the payment method.
                    Jaltatec.Helpers.CashDrawer.Open(printDialog.PrintQueue.FullName);

                VoucherPrintTemplate printTemplate = new VoucherPrintTemplate();

                // With no logged-in user, "Admin" is printed as the user name.
                string currentUser = App.CurrentUser != null ? App.CurrentUser.Username : "Admin";
                
                printTemplate.SetData(voucherId, date, customerName, amount, notes, currentUser, paymentMethod, bankName, checkNumber, dueDate);

                // Measuring with the printable width and unbounded height lets the template size
                // itself to its content. It is arranged at the origin because PrintVisual needs a
                // laid-out visual.
                printTemplate.Measure(new Size(printDialog.PrintableAreaWidth, double.PositiveInfinity));
                printTemplate.Arrange(new Rect(new Point(0, 0), printTemplate.DesiredSize));

                printDialog.PrintVisual(printTemplate, $"Voucher #{voucherId}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل الطباعة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
