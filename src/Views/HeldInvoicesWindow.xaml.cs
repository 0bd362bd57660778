/*
 * Lists invoices with status "Held", newest first, in a dialog; choosing one reloads it with its
 * detail lines and their products into SelectedInvoice and closes with DialogResult true, while
 * the close button returns false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class HeldInvoicesWindow : Window
    {
        public InvoiceHeader SelectedInvoice { get; private set; }

        public HeldInvoicesWindow()
        {
            InitializeComponent();
            LoadHeldInvoices();
        }

        private void LoadHeldInvoices()
        {
            using var db = new OperaPosDbContext();
            var heldInvoices = db.InvoiceHeaders
                .Where(i => i.Status == "Held")
                .OrderByDescending(i => i.InvoiceDate)
                .ToList();
            
            dgHeldInvoices.ItemsSource = heldInvoices;
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Each row button's Tag must carry the invoice id as a boxed int, or this cast throws.
            int invoiceId = (int)button.Tag;

            using var db = new OperaPosDbContext();
            // Details and products are loaded eagerly because the context is disposed when the
            // method returns.
            SelectedInvoice = db.InvoiceHeaders
                .Include(i => i.InvoiceDetails)
                .ThenInclude(d => d.Product)
                .FirstOrDefault(i => i.InvoiceId == invoiceId);

            // If no invoice has that id, the dialog stays open.
            if (SelectedInvoice != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
