/*
 * Builds a purchase invoice from products found by barcode or by a name search, then saves it.
 * Both lookups go through AddToCart into an observable cart shown in the grid, and each add,
 * removal, cell edit or clear recomputes _grandTotal through CalculateTotal. Saving checks the
 * payment method and supplier rules. Inside one database transaction it then writes the invoice
 * header, detail lines, stock and price updates, a cash payment record when paid in cash, and a
 * two-line journal entry, committing only if every step succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Jaltatec.Views
{
    /// <summary>
    /// A grid row for one product in the cart. Setting Quantity or PurchasePrice also raises a
    /// change for TotalPrice, because that value is computed and has no setter of its own to
    /// announce it; without this the total cell would stay stale.
    /// </summary>
    public class PurchaseCartItem : INotifyPropertyChanged
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        
        private decimal _quantity;
        public decimal Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(nameof(Quantity)); OnPropertyChanged(nameof(TotalPrice)); } }
        
        private decimal _purchasePrice;
        public decimal PurchasePrice { get => _purchasePrice; set { _purchasePrice = value; OnPropertyChanged(nameof(PurchasePrice)); OnPropertyChanged(nameof(TotalPrice)); } }
        
        /// <summary>
        /// Example: Quantity 3 and PurchasePrice 2.50 give 7.50.
        /// </summary>
        public decimal TotalPrice => Quantity * PurchasePrice;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class PurchaseView : UserControl
    {
        /// <summary>
        /// Holds at most one row per ProductId, because AddToCart raises Quantity on an existing
        /// row instead of adding another.
        /// </summary>
        private ObservableCollection<PurchaseCartItem> _purchaseItems = new ObservableCollection<PurchaseCartItem>();
        /// <summary>
        /// Sum of every row's TotalPrice as of the last CalculateTotal call; the save writes this
        /// field into the header, payment and journal amounts.
        /// </summary>
        private decimal _grandTotal = 0;

        public PurchaseView()
        {
            InitializeComponent();
            // Binding the collection once lets later Add, Remove and Clear calls reach the grid
            // without reassigning ItemsSource.
            dgPurchaseItems.ItemsSource = _purchaseItems;
            LoadSuppliers();
            txtBarcode.Focus();
        }

        private void LoadSuppliers()
        {
            try
            {
                using (var db = new OperaPosDbContext())
                {
                    // When the supplier table is empty, one default supplier is saved so the list
                    // is not empty; only suppliers with IsActive set are listed.
                    if (!db.Suppliers.Any()) {
                        db.Suppliers.Add(new Supplier { SupplierName = "مورد عام", Phone="000000" });
                        db.SaveChanges();
                    }
                    cmbSuppliers.ItemsSource = db.Suppliers.Where(s => s.IsActive).ToList();
                    cmbSuppliers.SelectedIndex = 0;
                }
            }
            catch(Exception ex) { MessageBox.Show("خطأ في جلب الموردين: " + ex.Message); }
        }

        /// <summary>
        /// Only Enter triggers a lookup, so input that ends with Enter adds one item per code.
        /// </summary>
        private void TxtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (!string.IsNullOrWhiteSpace(txtBarcode.Text))
                {
                    using (var db = new OperaPosDbContext())
                    {
                        // The barcode must match exactly, and the first matching product is used.
                        var prod = db.Products.FirstOrDefault(p => p.Barcode == txtBarcode.Text);
                        if (prod != null) AddToCart(prod);
                        else MessageBox.Show("المنتج غير موجود في قاعدة البيانات!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // The box is cleared whether or not a product was found, ready for the next
                    // code.
                    txtBarcode.Clear();
                }
            }
        }
        
        /// <summary>
        /// Example: the same barcode entered twice gives one row with Quantity 2, not two rows. A
        /// new row takes its price from the product's stored PurchasePrice, which can then be
        /// edited in the grid.
        /// </summary>
        private void AddToCart(Product product)
        {
            var existing = _purchaseItems.FirstOrDefault(i => i.ProductId == product.ProductId);
            if (existing != null) existing.Quantity += 1;
            else {
                _purchaseItems.Add(new PurchaseCartItem {
                    ProductId = product.ProductId,
                    ProductName = product.ProductName,
                    Quantity = 1,
                    PurchasePrice = product.PurchasePrice
                });
            }
            CalculateTotal();
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // The remove button carries the row's ProductId in its Tag; a Tag that is not an int
            // does nothing.
            if (sender is Button btn && btn.Tag is int productId)
            {
                var item = _purchaseItems.FirstOrDefault(i => i.ProductId == productId);
                if(item != null) {
                    _purchaseItems.Remove(item);
                    CalculateTotal();
                }
            }
        }
        
        private void DgPurchaseItems_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written back to the row, so summing
            // now would use the old quantity or price. Queuing CalculateTotal at Background
            // priority runs it after the new value has reached the PurchaseCartItem.
            Dispatcher.BeginInvoke(new Action(() => CalculateTotal()), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CalculateTotal()
        {
            // An empty cart sums to 0, so clearing shows a zero total. N2 gives two decimals with
            // the current culture's group separator, e.g. 1234.5 shows as 1,234.50 after the
            // currency symbol.
            _grandTotal = _purchaseItems.Sum(i => i.TotalPrice);
            txtTotalInvoice.Text = $"{App.CurrencySymbol} {_grandTotal:N2}";
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _purchaseItems.Clear();
            CalculateTotal();
            // Index -1 leaves no supplier chosen, so a credit purchase saved right after clearing
            // is refused until one is picked.
            cmbSuppliers.SelectedIndex = -1;
            txtBarcode.Focus();
        }

        private void BtnSavePurchase_Click(object sender, RoutedEventArgs e)
        {
            if (_purchaseItems.Count == 0) { MessageBox.Show("الفاتورة فارغة!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // A cell edit committed by this click has not been totalled yet (see CellEditEnding).
            CalculateTotal();
            
            // The payment method is the selected item's Tag, compared below with "Credit" and
            // "Cash".
            string selectedPaymentMethod = ((ComboBoxItem)cmbPaymentMethod.SelectedItem).Tag.ToString();
            // A missing or non-int selection gives null, which passes for cash but is refused for
            // credit.
            int? supplierId = cmbSuppliers.SelectedValue as int?;

            if (selectedPaymentMethod == "Credit" && supplierId == null)
            {
                MessageBox.Show("الرجاء اختيار اسم المورد بما أن طريقة الدفع (آجل).", "مطلوب", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            
            // Check if Cash requires shift
            if (selectedPaymentMethod == "Cash" && ShiftManager.CurrentShift == null)
            {
                // A cash purchase proceeds when ShiftManager.CurrentShift is set or the logged-in
                // user has an open shift; with no logged-in user and no current shift it is
                // refused.
                if (App.CurrentUser == null || !ShiftManager.HasOpenShift(App.CurrentUser.UserId))
                {
                    MessageBox.Show("لا يمكن تسديد دفعات نقدية بدون فتح وردية عمل!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            using (var db = new OperaPosDbContext())
            {
                // Every SaveChanges below runs inside this transaction, so a failure at any step
                // discards the header, details, stock changes and journal together.
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // 1. Get accounts
                        var invAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "1150"); // Inventory
                        var cashAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110"); // Cash
                        var apAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "2110"); // Accounts Payable
                        
                        // Throwing here lands in the catch below, which rolls back and reports the
                        // message before anything has been written.
                        if(invAcc == null || cashAcc == null || apAcc == null) { throw new Exception("تأكد من وجود حسابات (1110, 1150, 2110) في شجرة الحسابات."); }

                        // 2. Create Invoice Header
                        var invHeader = new InvoiceHeader {
                            TransactionType = "Purchase",
                            InvoiceDate = DateTime.Now,
                            TotalAmount = _grandTotal,
                            UserId = App.CurrentUser != null ? App.CurrentUser.UserId : 1,
                            Status = "Completed",
                            SupplierId = supplierId,
                            Notes = "فاتورة مشتريات - دفع " + selectedPaymentMethod
                        };
                        db.InvoiceHeaders.Add(invHeader);
                        // Saved at this point so the database assigns InvoiceId, which the detail
                        // lines, the payment record and the journal description all need.
                        db.SaveChanges();
                        
                        // 3. Update Stock & Details
                        foreach(var item in _purchaseItems)
                        {
                            db.InvoiceDetails.Add(new InvoiceDetail {
                                InvoiceId = invHeader.InvoiceId,
                                ProductId = item.ProductId,
                                Quantity = item.Quantity,
                                UnitTestPrice = item.PurchasePrice,
                                TotalPrice = item.TotalPrice
                            });
                            
                            // Find returns the product tracked by this context or loads it. Stock
                            // rises by the purchased quantity, e.g. 10 in stock plus 4 bought
                            // gives 14, and the stored purchase price becomes the cart price, so
                            // later carts start from it. A product that is not found still gets a
                            // detail line.
                            var p = db.Products.Find(item.ProductId);
                            if(p!=null) {
                                p.CurrentStock += item.Quantity;
                                p.PurchasePrice = item.PurchasePrice;
                            }
                        }

                        // Add Payment record
                        if (selectedPaymentMethod == "Cash")
                        {
                            // Only cash purchases get a payment record, for the full total; other
                            // methods leave the invoice without one.
                            db.InvoicePayments.Add(new InvoicePayment {
                                InvoiceId = invHeader.InvoiceId,
                                PaymentMethod = "Cash",
                                Amount = _grandTotal,
                                PaymentDate = DateTime.Now
                            });
                        }
                        
                        db.SaveChanges();

                        // 4. Journal Entry
                        var je = new JournalEntry {
                            EntryDate = DateTime.Now,
                            Description = $"مشتريات بضاعة فاتورة #{invHeader.InvoiceId}",
                            ReferenceId = invHeader.InvoiceId,
                            ReferenceType = "Invoice_Purchase"
                        };
                        db.JournalEntries.Add(je);
                        // Saved first to obtain EntryId for the lines that follow.
                        db.SaveChanges();
                        
                        // Debit Inventory
                        db.JournalEntryLines.Add(new JournalEntryLine { EntryId = je.EntryId, AccountId = invAcc.AccountId, Debit = _grandTotal, Credit = 0 });
                        
                        // Credit Cash or AP
                        if (selectedPaymentMethod == "Cash")
                        {
                            // The credit equals the debit above, so the entry balances: a 500.00
                            // purchase gives a 500.00 debit and a 500.00 credit.
                            db.JournalEntryLines.Add(new JournalEntryLine { EntryId = je.EntryId, AccountId = cashAcc.AccountId, Debit = 0, Credit = _grandTotal });
                        }
                        else
                        {
                            // Every method other than Cash, not only Credit, is credited to this
                            // account and tagged with the supplier; for methods other than Credit,
                            // supplierId may be null.
                            db.JournalEntryLines.Add(new JournalEntryLine { EntryId = je.EntryId, AccountId = apAcc.AccountId, Debit = 0, Credit = _grandTotal, SupplierId = supplierId, Description = $"آجل فاتورة مشتريات #{invHeader.InvoiceId}" });
                        }
                        
                        db.SaveChanges();

                        // Commit follows the last SaveChanges, and the success message and reset
                        // come after it, so a failure before this point leaves the cart intact for
                        // another attempt.
                        transaction.Commit();
                        MessageBox.Show("تم حفظ فاتورة المشتريات وإدخال البضاعة للمستودع بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Reuses the clear handler with null arguments, which it never reads.
                        BtnClear_Click(null, null);
                    }
                    catch (Exception ex)
                    {
                        // Rollback discards every write of this save, while the cart and total
                        // stay as they were.
                        transaction.Rollback();
                        MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "خطأ قاعدة بيانات", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
        
        private void TxtSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // The search box uses this text as a placeholder; focus clears it only when the box
            // still holds that exact text, so typed text is kept.
            if (txtSearch.Text == "بحث بالاسم...")
            {
                txtSearch.Text = "";
                txtSearch.Foreground = Brushes.White;
            }
        }

        private void TxtSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            // Blank text on leaving restores the gray placeholder and closes the popup.
            if (string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                txtSearch.Text = "بحث بالاسم...";
                txtSearch.Foreground = Brushes.Gray;
                if (SearchPopup != null) SearchPopup.IsOpen = false;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchPopup == null) return;
            
            string query = txtSearch.Text.Trim().ToLower();
            // The placeholder or blank input closes the popup instead of running a search.
            if (query == "بحث بالاسم..." || string.IsNullOrWhiteSpace(query))
            {
                SearchPopup.IsOpen = false;
                return;
            }

            using (var db = new OperaPosDbContext())
            {
                // Case-insensitive substring match on the product name, capped at 10 results,
                // queried against the database on every text change.
                var results = db.Products.Where(p => p.ProductName.ToLower().Contains(query)).Take(10).ToList();
                if (results.Any())
                {
                    lstSearchResults.ItemsSource = results;
                    SearchPopup.IsOpen = true;
                }
                else
                {
                    SearchPopup.IsOpen = false;
                }
            }
        }

        private void LstSearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = lstSearchResults.SelectedItem as Product;
            if (selectedItem != null)
            {
                AddToCart(selectedItem);
                if (SearchPopup != null) SearchPopup.IsOpen = false;
                // Clearing the text also fires TextChanged, which closes the popup again on the
                // blank query.
                txtSearch.Text = "";
                txtBarcode.Focus();
            }
        }

        private void BtnPurchaseHistory_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this view until the history window closes. That window loads its
            // data in its constructor, so each opening shows the latest saved purchases.
            var historyWindow = new PurchaseHistoryWindow();
            historyWindow.ShowDialog();
        }
    }
}
