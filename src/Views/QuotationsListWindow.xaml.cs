/*
 * Shows a dialog that lists saved quotations (invoice headers whose transaction type is
 * "Quotation"), newest first, and hands the one the user picks back to the caller. The constructor
 * fills the grid from the database right away. A row button's click turns its Tag into
 * SelectedQuotationId and closes the dialog with DialogResult true. The close button returns
 * false, and the id then stays 0.
 */
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class QuotationsListWindow : Window
    {
        // خاصية لتخزين الـ ID الذي اختاره المستخدم
        public int SelectedQuotationId { get; private set; }

        public QuotationsListWindow()
        {
            InitializeComponent();
            LoadQuotations();
        }

        private void LoadQuotations()
        {
            // The context is disposed after ToList, so the rows are projected into plain anonymous
            // objects first; the grid keeps no link to the database.
            using (var db = new OperaPosDbContext())
            {
                // جلب الفواتير التي نوعها "Quotation" فقط
                var quotes = db.InvoiceHeaders
                    .Include(i => i.Customer)
                    .Where(i => i.TransactionType == "Quotation")
                    .OrderByDescending(i => i.InvoiceDate)
                    .Select(i => new
                    {
                        i.InvoiceId,
                        i.InvoiceDate,
                        // التحقق من وجود عميل
                        CustomerName = i.Customer != null ? i.Customer.CustomerName : "بدون اسم",
                        i.TotalAmount
                    })
                    .ToList();

                // Grid bindings must use these projected property names: InvoiceId, InvoiceDate,
                // CustomerName and TotalAmount.
                dgQuotations.ItemsSource = quotes;
            }
        }

        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            // الحصول على ID الفاتورة المرتبط بالزر
            if (sender is System.Windows.Controls.Button btn && btn.Tag != null)
            {
                // Going through ToString accepts a Tag that holds either a boxed int or numeric
                // text; any other Tag leaves the dialog open.
                if (int.TryParse(btn.Tag.ToString(), out int id))
                {
                    SelectedQuotationId = id;
                    // Setting DialogResult only works when the window was opened with ShowDialog;
                    // otherwise WPF throws.
                    DialogResult = true; // إغلاق النافذة مع تأكيد
                    this.Close();
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; // إغلاق النافذة بدون تأكيد
            this.Close();
        }
    }
}
