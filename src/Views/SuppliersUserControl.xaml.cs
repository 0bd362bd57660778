/*
 * Lists active suppliers with a balance taken from journal lines on account 2110, adds new
 * suppliers with an optional opening-balance entry, and opens a payment window for a chosen
 * supplier. Each balance is the supplier's credits minus debits on that account, so the opening
 * balance posted here raises it. Both saving and a confirmed payment end by reloading the list, so
 * the grid reflects the new lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    /// <summary>
    /// A flattened row for the grid; Phone holds "-" when the supplier has none.
    /// </summary>
    public class SupplierDisplayModel
    {
        public int SupplierId { get; set; }
        public string? SupplierName { get; set; }
        public string? Phone { get; set; }
        public decimal CurrentBalance { get; set; }
    }

    public partial class SuppliersUserControl : UserControl
    {
        public SuppliersUserControl()
        {
            InitializeComponent();
            LoadSuppliers();
        }

        public void LoadSuppliers()
        {
            using var db = new OperaPosDbContext();
            // Inactive suppliers are left out of the list.
            var rawSuppliers = db.Suppliers.Where(s => s.IsActive).ToList();
            var display = new List<SupplierDisplayModel>();

            foreach (var sup in rawSuppliers)
            {
                // A supplier with no matching lines sums to 0, and null amounts count as 0.
                // Example: credits of 500 and debits of 200 give a balance of 300.
                decimal credit = db.JournalEntryLines.Where(l => l.SupplierId == sup.SupplierId && l.Account.AccountCode == "2110").Sum(l => l.Credit ?? 0);
                decimal debit = db.JournalEntryLines.Where(l => l.SupplierId == sup.SupplierId && l.Account.AccountCode == "2110").Sum(l => l.Debit ?? 0);
                decimal balance = credit - debit;

                display.Add(new SupplierDisplayModel
                {
                    SupplierId = sup.SupplierId,
                    SupplierName = sup.SupplierName,
                    Phone = sup.Phone ?? "-",
                    CurrentBalance = balance
                });
            }
            // A new list is assigned on each load, replacing the previous rows.
            dgSuppliers.ItemsSource = display;
        }

        private void BtnSaveSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSupplierName.Text))
            {
                MessageBox.Show("اسم المورد مطلوب!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A failed parse leaves balance at 0. Only a positive balance is posted, so zero and
            // negative inputs create no entry.
            decimal.TryParse(txtOpeningBalance.Text, out decimal balance);

            using var db = new OperaPosDbContext();
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var payableAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "2110");
                // Checked before the supplier is inserted, so a missing account stops the save
                // with nothing written.
                if (payableAcc == null) throw new Exception("حساب 2110 (الموردين) غير موجود في شجرة الحسابات.");

                var supplier = new Supplier
                {
                    SupplierName = txtSupplierName.Text.Trim(),
                    Phone = txtPhone.Text.Trim(),
                    Address = txtAddress.Text.Trim(),
                    OpeningBalance = balance
                };
                db.Suppliers.Add(supplier);
                // Saved first so that supplier.SupplierId exists for the entry's ReferenceId and
                // its payable line.
                db.SaveChanges();

                if (balance > 0)
                {
                    var capitalAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "3100");
                    // As for 2110 above: a one-sided entry is never committed.
                    if (capitalAcc == null) throw new Exception("حساب 3100 (رأس المال) غير موجود في شجرة الحسابات.");
                    var entry = new JournalEntry
                    {
                        EntryDate = DateTime.Now,
                        Description = "رصيد افتتاحي (دين سابق) للمورد: " + supplier.SupplierName,
                        ReferenceType = "Opening_Balance",
                        ReferenceId = supplier.SupplierId
                    };
                    db.JournalEntries.Add(entry);
                    db.SaveChanges();

                    // Only the payable line carries SupplierId, and that is the line
                    // `LoadSuppliers` sums for the supplier's balance.
                    db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = payableAcc.AccountId, SupplierId = supplier.SupplierId, Debit = 0, Credit = balance });
                    if (capitalAcc != null) { db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = capitalAcc.AccountId, Debit = balance, Credit = 0 }); }
                    db.SaveChanges();
                }

                transaction.Commit();
                MessageBox.Show("تم إضافة المورد بنجاح!", "تم", MessageBoxButton.OK, MessageBoxImage.Information);

                txtSupplierName.Clear(); txtPhone.Clear(); txtAddress.Clear(); txtOpeningBalance.Text = "0";
                LoadSuppliers();
            }
            catch (Exception ex)
            {
                // Undoes the supplier insert and any entry lines. The form fields keep their
                // values for another attempt.
                transaction.Rollback();
                MessageBox.Show("حدث خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPaySupplier_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the supplier id as an int; otherwise the click does
            // nothing.
            if (sender is Button btn && btn.Tag is int supplierId)
            {
                PaymentVoucherWindow win = new PaymentVoucherWindow(supplierId);
                // The list is reloaded only when the window returns true.
                if (win.ShowDialog() == true)
                {
                    LoadSuppliers();
                }
            }
        }
    }
}
