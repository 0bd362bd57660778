/*
 * Main shell window. It shows the signed-in user's name and the company's name and logo from the
 * settings table, then swaps screens in a single content area when navigation buttons are clicked.
 * Each navigation builds a new screen instance. The journal entry button is the exception: it
 * opens a modal window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Jaltatec.Models;
using Jaltatec.Views;

namespace Jaltatec
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Null-conditional, so when no user is set the name box is simply left empty.
            txtUserName.Text = App.CurrentUser?.FullName;
            LoadCompanyInfo();
            // The home screen is shown only after the company info has loaded.
            mainContent.Content = new HomeView();
        }

        /// <summary>
        /// اسم الشركة وشعارها من الإعدادات؛ تستدعيها شاشة الإعدادات بعد الحفظ.
        /// </summary>
        public void LoadCompanyInfo()
        {
            using var db = new OperaPosDbContext();
            // Takes whichever row comes first, with no ordering. If the table is empty, settings
            // is null and the name and logo stay blank.
            var settings = db.AppSettings.FirstOrDefault();
            txtCompanyName.Text = settings?.CompanyName;

            // Hidden first, so a logo that was cleared or deleted since the last call disappears
            // instead of showing the old image.
            imgLogo.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(settings?.LogoPath) && File.Exists(settings.LogoPath))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(settings.LogoPath);
                // OnLoad reads the whole image at EndInit and releases the file, so the logo file
                // can be replaced while it is displayed.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                imgLogo.Source = bitmap;
                imgLogo.Visibility = Visibility.Visible;
            }
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves all navigation buttons, and the Tag string picks the screen.
            // Events raised by anything other than a Button are ignored.
            if (e.OriginalSource is not Button button) return;
            // A manual journal entry is a window, so it opens as a dialog over the current screen.
            if (button.Tag as string == "JournalEntry") { new JournalEntryWindow { Owner = this }.ShowDialog(); return; }

            // An unknown or missing Tag keeps the current screen. A known Tag, even the one
            // already shown, replaces the screen with a fresh instance, so any state held by the
            // old screen is dropped.
            mainContent.Content = (button.Tag as string) switch
            {
                "Home" => new HomeView(),
                "POS" => new POSView(),
                "Inventory" => new InventoryView(),
                "Purchase" => new PurchaseView(),
                "StockAdjustment" => new StockAdjustmentView(),
                "Customers" => new CustomersUserControl(),
                "Suppliers" => new SuppliersUserControl(),
                "ReceiptVoucher" => new ReceiptVoucherUserControl(),
                "Accounts" => new AccountsView(),
                "ChartOfAccounts" => new ChartOfAccountsUserControl(),
                "AccountLedger" => new AccountLedgerUserControl(),
                "IncomeStatement" => new IncomeStatementUserControl(),
                "MaterialRequest" => new MaterialRequestView(),
                "ReceiveMaterials" => new ReceiveMaterialsView(),
                "ImportExport" => new ImportExportView(),
                "Settings" => new SettingsView(),
                _ => mainContent.Content
            };
        }
    }
}
