/*
 * Lets a cashier look up a sale invoice by number, lists its lines in a grid with an editable
 * return quantity for each, and keeps a running refund total. Each line is a ReturnItemViewModel
 * whose ReturnQuantity setter clamps the value and raises change notifications; the window listens
 * to those and recomputes the total label. Confirming only closes the window with DialogResult
 * true, so the caller must open it with ShowDialog and then read OriginalInvoiceId and Items
 * itself.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Jaltatec.Views
{
    // موديل داخلي لتسهيل الربط بالجريد
    public class ReturnItemViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public int DetailId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SoldQuantity { get; set; } // الكمية الأصلية في الفاتورة

        // تعديل الكميات وحساب الإجمالي التفاعلي
        private decimal _returnQuantity;
        /// <summary>
        /// Clamps to the range 0 to SoldQuantity before storing: with SoldQuantity 3, entering 5
        /// stores 3 and entering -1 stores 0. Notifications fire only when the stored value
        /// actually changes, and TotalRefund is announced too because it is computed from this
        /// value.
        /// </summary>
        public decimal ReturnQuantity
        {
            get { return _returnQuantity; }
            set
            {
                // منع إدخال كمية أكبر من المباعة أو كميات سالبة
                if (value < 0) value = 0;
                if (value > SoldQuantity) value = SoldQuantity;

                if (_returnQuantity != value)
                {
                    _returnQuantity = value;
                    OnPropertyChanged("ReturnQuantity");
                    OnPropertyChanged("TotalRefund");
                }
            }
        }

        /// <summary>
        /// Computed on every read, not stored; returning 2 at a UnitPrice of 4.50 gives 9.00.
        /// </summary>
        public decimal TotalRefund { get { return ReturnQuantity * UnitPrice; } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    public partial class ReturnInvoiceWindow : Window
    {
        public int OriginalInvoiceId { get; private set; }
        public ObservableCollection<ReturnItemViewModel> Items { get; set; } = new ObservableCollection<ReturnItemViewModel>();

        public ReturnInvoiceWindow()
        {
            InitializeComponent();
            dgInvoiceItems.ItemsSource = Items;
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Non-numeric input stops here before any database access.
            if (!int.TryParse(txtSearchInvoice.Text, out int invoiceId))
            {
                MessageBox.Show("أدخل رقم فاتورة صحيح");
                return;
            }

            using (var db = new OperaPosDbContext())
            {
                // جلب بيانات الفاتورة مع أصنافها والمنتجات المرتبطة بها
                var invoice = db.InvoiceHeaders
                    .Include(i => i.InvoiceDetails).ThenInclude(d => d.Product)
                    .FirstOrDefault(i => i.InvoiceId == invoiceId && i.TransactionType == "Sale");

                // Only rows whose TransactionType is "Sale" match, so a number belonging to any
                // other transaction type is reported as not found.
                if (invoice == null)
                {
                    MessageBox.Show("الفاتورة غير موجودة أو أنها ليست فاتورة مبيعات.");
                    return;
                }

                // A failed search returns above without touching OriginalInvoiceId or Items, so
                // the previously loaded invoice stays on screen.
                OriginalInvoiceId = invoiceId;
                Items.Clear();

                // تحميل أصناف الفاتورة بكمية ترجيع صفرية افتراضياً
                foreach (var detail in invoice.InvoiceDetails)
                {
                    // In this initializer SoldQuantity is assigned before ReturnQuantity, so the
                    // setter's clamp sees the real limit; the handler is attached only afterwards,
                    // so building the item triggers no total update.
                    var item = new ReturnItemViewModel
                    {
                        DetailId = detail.DetailId,
                        ProductId = detail.ProductId,
                        ProductName = detail.Product.ProductName,
                        UnitPrice = detail.UnitTestPrice,
                        PurchasePrice = detail.Product.PurchasePrice,
                        SoldQuantity = detail.Quantity,
                        ReturnQuantity = 0 // تركناها فارغة ليحددها الكاشير كما يريد
                    };
                    item.PropertyChanged += ReturnItem_PropertyChanged;
                    Items.Add(item);
                }

                // Called once after loading so the label shows the zero total for the newly loaded
                // invoice.
                CalculateTotalRefund();
            }
        }

        private void ReturnItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // TotalRefund notifications are ignored, so each ReturnQuantity change causes exactly
            // one recalculation.
            if (e.PropertyName == "ReturnQuantity")
            {
                CalculateTotalRefund();
            }
        }

        private void CalculateTotalRefund()
        {
            // Sums quantity times unit price over every line, the same value as adding up each
            // TotalRefund, and formats it with two decimals after App.CurrencySymbol.
            decimal total = Items.Sum(x => x.ReturnQuantity * x.UnitPrice);
            txtRefundTotal.Text = $"{App.CurrencySymbol} {total:N2}";
        }

        private void BtnConfirmReturn_Click(object sender, RoutedEventArgs e)
        {
            // فلترة الأصناف التي يوجد فيها كمية ترجيع فعلية (أكبر من صفر)
            var itemsToReturn = Items.Where(i => i.ReturnQuantity > 0).ToList();

            // Closing is blocked until at least one line has a positive return quantity; the
            // filtered list itself is not kept.
            if (!itemsToReturn.Any())
            {
                MessageBox.Show("يجب تحديد كمية ارجاع لمنتج واحد على الأقل.");
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
