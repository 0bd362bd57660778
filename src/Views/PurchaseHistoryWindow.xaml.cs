/*
 * Lists every purchase invoice, newest first, in a grid when the window is created. A single
 * short-lived database context loads each invoice with its supplier and its detail lines and their
 * products, so the grid can show those related values after the context is disposed.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public partial class PurchaseHistoryWindow : Window
    {
        public PurchaseHistoryWindow()
        {
            InitializeComponent();
            LoadPurchaseHistory();
        }

        private void LoadPurchaseHistory()
        {
            using (var db = new OperaPosDbContext())
            {
                var history = db.InvoiceHeaders
                    .Include(i => i.Supplier)
                    .Include(i => i.InvoiceDetails)
                    .ThenInclude(d => d.Product)
                    .Where(i => i.TransactionType == "Purchase")
                    .OrderByDescending(i => i.InvoiceDate)
                    .ToList();
                
                dgPurchaseHistory.ItemsSource = history;
            }
        }
    }
}
