/*
 * Records a cash payment to one supplier. On load it shows the supplier's name and the balance
 * owed, computed from journal lines on account 2110 tagged with that supplier. Save requires an
 * open shift and a positive amount. Inside one database transaction it then writes a Payment
 * voucher and a journal entry with two equal lines: a debit to account 2110 tagged with the
 * supplier and a credit to account 1110. Finally it links the voucher to that entry.
 */
using Jaltatec.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public partial class PaymentVoucherWindow : Window
    {
        /// <summary>
        /// Set once by the constructor; used for the lookup, the balance sums and the supplier tag
        /// on the debit line.
        /// </summary>
        private int _supplierId;

        public PaymentVoucherWindow(int supplierId)
        {
            InitializeComponent();
            _supplierId = supplierId;
            LoadSupplierData();
            txtAmount.Focus();
        }

        private void LoadSupplierData()
        {
            using (var context = new OperaPosDbContext())
            {
                // If no supplier has this id, the name and balance fields keep whatever they
                // showed before.
                var supplier = context.Suppliers.Find(_supplierId);
                if (supplier != null)
                {
                    txtSupplierName.Text = supplier.SupplierName;

                    // سحب رصيد المورد الحالي لإظهاره
                    decimal credit = context.JournalEntryLines.Where(l => l.SupplierId == _supplierId && l.Account!.AccountCode == "2110").Sum(l => l.Credit ?? 0);
                    decimal debit = context.JournalEntryLines.Where(l => l.SupplierId == _supplierId && l.Account!.AccountCode == "2110").Sum(l => l.Debit ?? 0);
                    decimal balance = credit - debit;
                    txtCurrentDebt.Text = $"{balance:N2} {App.CurrencySymbol}";
                }
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // If no shift is held in memory, the database is asked whether the current user has an
            // open shift; with no user signed in, the payment is blocked.
            if (ShiftManager.CurrentShift == null)
            {
                if (App.CurrentUser == null || !ShiftManager.HasOpenShift(App.CurrentUser.UserId))
                {
                    MessageBox.Show("لا يمكن تسديد دفعات نقدية بدون فتح وردية عمل!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (!decimal.TryParse(txtAmount.Text, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("الرجاء إدخال مبلغ صحيح أكبر من الصفر.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using (var context = new OperaPosDbContext())
            {
                // The transaction ties the three SaveChanges calls together, so a failure at any
                // step leaves no voucher, entry or lines behind.
                using (var dbTransaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        // جلب الحسابات
                        var cashAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1110"); // الصندوق
                        var supplierAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "2110"); // دائنون

                        // A missing account throws into the catch below, which rolls back before
                        // anything is written.
                        if (cashAccount == null || supplierAccount == null) throw new Exception("حساب 1110 أو 2110 غير موجود في شجرة الحسابات.");

                        // 1. إنشاء السند
                        var voucher = new Voucher
                        {
                            VoucherType = "Payment",
                            VoucherDate = DateTime.Now,
                            Amount = amount,
                            Notes = txtNotes.Text.Trim(),
                            UserId = App.CurrentUser != null ? App.CurrentUser.UserId : 1
                        };
                        context.Vouchers.Add(voucher);
                        // Saved first so that the voucher's id, used in the entry's description
                        // and ReferenceId, comes from the saved row.
                        context.SaveChanges();

                        // 2. إنشاء القيد
                        var journal = new JournalEntry
                        {
                            EntryDate = DateTime.Now,
                            Description = $"سند صرف رقم #{voucher.VoucherId} - المورد: {txtSupplierName.Text}",
                            ReferenceId = voucher.VoucherId,
                            ReferenceType = "Voucher_Payment"
                        };
                        context.JournalEntries.Add(journal);
                        // Saved here so that EntryId is available for both lines and for the link
                        // back from the voucher.
                        context.SaveChanges();

                        // 3. سطر المدين (تسديد دين المورد لتقليل الدائنية)
                        context.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = journal.EntryId,
                            AccountId = supplierAccount.AccountId,
                            SupplierId = _supplierId, // مهم جداً لفك الدين
                            Debit = amount,
                            Credit = 0,
                            Description = txtNotes.Text.Trim()
                        });

                        // 4. سطر الدائن (خروج من الصندوق)
                        context.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = journal.EntryId,
                            AccountId = cashAccount.AccountId,
                            Debit = 0,
                            Credit = amount,
                            Description = "تسديد مورد: " + txtSupplierName.Text
                        });

                        // Both lines carry the same amount, so the entry balances; the
                        // supplier-tagged debit lowers the balance LoadSupplierData computes, for
                        // example 600 − 250 = 350.
                        voucher.JournalEntryId = journal.EntryId;
                        context.SaveChanges();
                        dbTransaction.Commit();

                        MessageBox.Show("تم تسديد الدفعة بنجاح وخصمها من الصندوق ورصيد المورد.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                        DialogResult = true;
                        Close();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back undoes the earlier saves in this transaction; the window
                        // stays open with its input so the save can be retried.
                        dbTransaction.Rollback();
                        MessageBox.Show("حدث خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
