/*
 * Builds a list of stock-count corrections and applies them to stock and to the ledger. A scanned
 * barcode is matched against a product's base or large-unit barcode. The counted quantity is
 * converted to base units when the large unit is chosen in wholesale mode, then stored as one row
 * per product in the collection bound to the grid. Applying the list writes each differing row's
 * counted quantity as the product's stock and posts a two-line journal entry for it, all inside
 * one database transaction. `_currentScannedProduct` and `_scannedBarcode` carry the last lookup
 * from `ProcessBarcode` to the add handler, which clears the product after each row.
 */
using Jaltatec.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jaltatec.Views
{
    public partial class StockAdjustmentView : UserControl
    {
        /// <summary>
        /// The grid is bound to this collection, so added and cleared rows show without rebinding.
        /// The add handler keeps it to at most one row per ProductId.
        /// </summary>
        private ObservableCollection<AdjustmentItem> _adjustmentItems = new ObservableCollection<AdjustmentItem>();
        private Product? _currentScannedProduct;
        /// <summary>The barcode text _currentScannedProduct was looked up with.</summary>
        private string _scannedBarcode;
        /// <summary>
        /// Read once in the constructor from the first AppSettings row, and left false when no row
        /// exists. While false the unit choice stays hidden and every quantity is taken in base
        /// units.
        /// </summary>
        private bool _isWholesaleSystem = false;

        public StockAdjustmentView()
        {
            InitializeComponent();
            dgAdjustments.ItemsSource = _adjustmentItems;

            using var db = new OperaPosDbContext();
            var settings = db.AppSettings.FirstOrDefault();
            if (settings != null) _isWholesaleSystem = settings.IsWholesale;

            // السماح لجهاز الباركود بالبدء فوراً دون لمس الشاشة
            txtScanBarcode.Focus();
        }

        /// <summary>
        /// Lets a caller open the view with a barcode already filled in and looked up, taking the
        /// same path as pressing Enter in the barcode box.
        /// </summary>
        public void PreloadBarcode(string barcode)
        {
            txtScanBarcode.Text = barcode;
            ProcessBarcode(barcode);
        }

        /// <summary>
        /// Matches either the base barcode or, for products with a large unit, the large-unit
        /// barcode, taking the first match if several exist. On success focus moves to the quantity
        /// box and the unit panel is prepared. On failure the barcode box is emptied, so the next
        /// add attempt asks for a barcode.
        /// </summary>
        private void ProcessBarcode(string barcode)
        {
            using var db = new OperaPosDbContext();
            // Recorded even when no product is found, so the add handler can tell whether the box
            // text still matches the last lookup.
            _scannedBarcode = barcode;
            _currentScannedProduct = db.Products.FirstOrDefault(p => p.Barcode == barcode || (p.HasLargeUnit == true && p.LargeUnitBarcode == barcode));

            if (_currentScannedProduct != null)
            {
                // إعادة ضبط مربع الكمية لانتظار الإدخال
                txtActualQty.Text = "";
                txtActualQty.Focus();

                if (_isWholesaleSystem && _currentScannedProduct.HasLargeUnit == true)
                {
                    panelUnitSelection.Visibility = Visibility.Visible;
                    // The fallback names are used only for display when the product has no unit
                    // names stored.
                    string baseUnit = string.IsNullOrWhiteSpace(_currentScannedProduct.BaseUnitName) ? "قطعة" : _currentScannedProduct.BaseUnitName;
                    string largeUnit = string.IsNullOrWhiteSpace(_currentScannedProduct.LargeUnitName) ? "كرتونة" : _currentScannedProduct.LargeUnitName;

                    rbBaseUnit.Content = $"{baseUnit} (الوحدة الصغرى)";
                    rbLargeUnit.Content = $"{largeUnit} (الوحدة الكبرى)";
                    // Example: with a conversion of 12 the hint states that one large unit equals
                    // 12 base units.
                    txtConversionHint.Text = $"(الـ {largeUnit} = {_currentScannedProduct.LargeUnitConversion} {baseUnit})";

                    // Preselects the unit matching the barcode that was scanned, so scanning the
                    // large-unit barcode defaults the entered quantity to large units.
                    if (barcode == _currentScannedProduct.LargeUnitBarcode)
                        rbLargeUnit.IsChecked = true;
                    else
                        rbBaseUnit.IsChecked = true;
                }
                else
                {
                    // The reset matters because the add handler multiplies by the conversion only
                    // when the large-unit button is checked.
                    panelUnitSelection.Visibility = Visibility.Collapsed;
                    rbBaseUnit.IsChecked = true;
                }
            }
            else
            {
                MessageBox.Show("المنتج غير موجود!", "خطأ");
                txtScanBarcode.Clear();
                panelUnitSelection.Visibility = Visibility.Collapsed;
            }
        }

        private void TxtScanBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on an empty or whitespace-only box is ignored.
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(txtScanBarcode.Text))
            {
                ProcessBarcode(txtScanBarcode.Text);
            }
        }

        private void TxtActualQty_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Null sender and args are passed because the add handler reads neither.
                BtnAddAdjustment_Click(null, null);
            }
        }

        /// <summary>
        /// Resolves the product if a barcode was typed without pressing Enter, also over an earlier
        /// scan, converts the quantity to base units, then adds or updates the row.
        /// </summary>
        private void BtnAddAdjustment_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScannedProduct == null || txtScanBarcode.Text != _scannedBarcode)
            {
                if (string.IsNullOrWhiteSpace(txtScanBarcode.Text))
                {
                    MessageBox.Show("الرجاء تمرير أو كتابة باركود المنتج أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtScanBarcode.Focus();
                    return;
                }
                ProcessBarcode(txtScanBarcode.Text);
                // `ProcessBarcode` has already shown the not-found message at this point.
                if (_currentScannedProduct == null) return;
            }

            // Any value that `decimal.TryParse` accepts in the current culture passes, including
            // zero and negatives. No range check follows.
            if (!decimal.TryParse(txtActualQty.Text, out decimal actualQtyInput))
            {
                MessageBox.Show("الرجاء إدخال كمية صحيحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtActualQty.Focus();
                return;
            }

            decimal finalActualQty = actualQtyInput;

            if (_isWholesaleSystem && _currentScannedProduct.HasLargeUnit == true)
            {
                if (rbLargeUnit.IsChecked == true)
                {
                    // A missing conversion factor counts as 1. Example: 3 large units at a
                    // conversion of 24 give 72 base units.
                    decimal conversion = _currentScannedProduct.LargeUnitConversion ?? 1;
                    finalActualQty = (actualQtyInput * conversion);
                }
            }

            // A product already in the list has its counted quantity replaced rather than added
            // to, so scanning it again keeps only the latest count.
            var existingItem = _adjustmentItems.FirstOrDefault(i => i.ProductId == _currentScannedProduct.ProductId);
            if (existingItem != null)
            {
                existingItem.ActualQty = finalActualQty;
            }
            else
            {
                _adjustmentItems.Add(new AdjustmentItem
                {
                    ProductId = _currentScannedProduct.ProductId,
                    ProductName = _currentScannedProduct.ProductName,
                    SystemQty = _currentScannedProduct.CurrentStock ?? 0,
                    ActualQty = finalActualQty,
                    UnitCost = _currentScannedProduct.PurchasePrice
                });
            }

            // Clearing the product forces the next add to go through a fresh lookup.
            _currentScannedProduct = null;
            txtScanBarcode.Clear();
            txtActualQty.Clear();
            panelUnitSelection.Visibility = Visibility.Collapsed;
            rbBaseUnit.IsChecked = true;
            txtScanBarcode.Focus();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Only the pending list is emptied; the database is not touched.
            _adjustmentItems.Clear();
            panelUnitSelection.Visibility = Visibility.Collapsed;
            txtScanBarcode.Focus();
        }

        private void BtnApplyAdjustments_Click(object sender, RoutedEventArgs e)
        {
            // Rows with no difference are dropped here, so they neither change stock nor create
            // entries.
            var itemsToApply = _adjustmentItems.Where(i => i.IsShortage || i.IsSurplus).ToList();
            if (!itemsToApply.Any())
            {
                MessageBox.Show("لا توجد فروقات في القائمة لتسويتها.", "تنبيه");
                return;
            }

            if (MessageBox.Show("هل أنت متأكد من تطبيق الجرد؟ سيتم تحديث المخزون وإنشاء القيود المحاسبية تلقائياً.", "تأكيد التسوية", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            using var db = new OperaPosDbContext();
            // Everything written below, including newly created accounts, is undone by the
            // rollback in the catch if any step throws.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var inventoryAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "1150");

                var lossAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "5520");
                // Creates the loss account on first use, under the account coded 5500 when one
                // exists, otherwise with no parent.
                if (lossAcc == null)
                {
                    var parentExp = db.Accounts.FirstOrDefault(a => a.AccountCode == "5500");
                    lossAcc = new Account { AccountCode = "5520", AccountName = "خسائر تالف وفاقد", AccountType = "Expense", Level = 3, ParentAccountId = parentExp?.AccountId, Balance = 0 };
                    db.Accounts.Add(lossAcc);
                }

                var gainAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "4320");
                if (gainAcc == null)
                {
                    var parentRev = db.Accounts.FirstOrDefault(a => a.AccountCode == "4300");
                    gainAcc = new Account { AccountCode = "4320", AccountName = "أرباح زيادة جرد", AccountType = "Revenue", Level = 3, ParentAccountId = parentRev?.AccountId, Balance = 0 };
                    db.Accounts.Add(gainAcc);
                }
                // Saving here gives newly added accounts their AccountId values before journal
                // lines reference them.
                db.SaveChanges();

                // Thrown after the accounts above are saved, but still inside the transaction, so
                // the rollback removes them.
                if (inventoryAcc == null) throw new Exception("حساب المخزون (1150) غير موجود بشجرة الحسابات!");

                foreach (var item in itemsToApply)
                {
                    var product = db.Products.Find(item.ProductId);
                    // Stock is set to the counted quantity, not adjusted by the difference. A
                    // product missing from the database gets no stock change, but its entry is
                    // still posted.
                    if (product != null) product.CurrentStock = item.ActualQty;

                    // Reason is null when no reason was chosen for the row.
                    string reasonText = item.Reason != null ? item.Reason.Content.ToString() : "تسوية جرد";

                    var entry = new JournalEntry
                    {
                        EntryDate = DateTime.Now,
                        Description = $"تسوية جرد لمنتج ({item.ProductName}) - السبب: {reasonText}",
                        ReferenceType = "Inventory_Adjustment",
                        ReferenceId = item.ProductId
                    };
                    db.JournalEntries.Add(entry);
                    // Saved per item so that entry.EntryId exists for the lines that follow.
                    db.SaveChanges();

                    // A shortage debits the loss account and credits inventory by DifferenceCost.
                    // A surplus debits inventory and credits the gain account. Either way each
                    // entry's two lines balance.
                    if (item.IsShortage)
                    {
                        db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = lossAcc.AccountId, Debit = item.DifferenceCost, Credit = 0 });
                        db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = inventoryAcc.AccountId, Debit = 0, Credit = item.DifferenceCost });
                    }
                    else if (item.IsSurplus)
                    {
                        db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = inventoryAcc.AccountId, Debit = item.DifferenceCost, Credit = 0 });
                        db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = gainAcc.AccountId, Debit = 0, Credit = item.DifferenceCost });
                    }
                }

                db.SaveChanges();
                transaction.Commit();

                MessageBox.Show("تم تطبيق الجرد وتسوية القيود المحاسبية بنجاح تام!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reuses the clear handler to empty the list and hide the unit panel after a
                // successful commit.
                BtnClear_Click(null, null);
            }
            catch (Exception ex)
            {
                // Rollback undoes created accounts, stock changes and entries. The list is left
                // intact so the user can retry.
                transaction.Rollback();
                MessageBox.Show("حدث خطأ: " + ex.Message, "خطأ");
            }
        }
    }
}
