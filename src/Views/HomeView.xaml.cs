/*
 * Home dashboard control that fills its summary cards from the database when it is built, then
 * shows an update button if an update address is known. LoadDashboardData does all the reading in
 * one pass with a short-lived context. It totals today's completed sales and returns, picks a best
 * seller, derives profit from journal lines, and counts low stock and the open shift. It then
 * compares with yesterday to build one story sentence. The refresh button reruns that same method,
 * and the update button hands App.UpdateUrl to UpdateManager.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
            LoadDashboardData();
            CheckUpdateStatus();
        }

        /// <summary>
        /// The button keeps its XAML default visibility unless App.UpdateUrl has text; this method
        /// only ever shows it and never hides it.
        /// </summary>
        private void CheckUpdateStatus()
        {
            if (!string.IsNullOrEmpty(App.UpdateUrl))
            {
                BtnDownloadUpdate.Visibility = Visibility.Visible;
            }
        }

        private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled before the await, so a second click cannot start another
            // download while the first is running; nothing here enables it again.
            BtnDownloadUpdate.Content = "جاري التحميل...";
            BtnDownloadUpdate.IsEnabled = false;
            await UpdateManager.DownloadAndInstall(App.UpdateUrl);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadDashboardData();

        /// <summary>
        /// Each call opens and disposes its own context, so a refresh always reads current data. An
        /// exception at any step stops all later cards from updating: the catch marks the sales
        /// card and the story as failed and shows the message, and the other cards keep whatever
        /// they held before.
        /// </summary>
        private void LoadDashboardData()
        {
            try
            {
                using (var db = new OperaPosDbContext())
                {
                    // The day window runs from local midnight, inclusive, to the next midnight,
                    // exclusive, so each invoice counts once whatever its time of day; 23:59 today
                    // is in and 00:00 tomorrow is out.
                    var today = DateTime.Today;
                    var yesterday = today.AddDays(-1);
                    var tomorrow = today.AddDays(1);

                    // 1. حساب المبيعات الصافية لليوم (مبيعات - مرتجعات)
                    decimal todaySales = db.InvoiceHeaders
                        .Where(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Sale" && i.Status == "Completed")
                        .Sum(i => i.TotalAmount);

                    decimal todayReturns = db.InvoiceHeaders
                        .Where(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Return" && i.Status == "Completed")
                        .Sum(i => i.TotalAmount);

                    // Returns are added, not subtracted, so net sales only falls when return
                    // totals carry a negative sign; the returns card shows Math.Abs of the sum so
                    // it reads positive either way.
                    decimal netSales = todaySales + todayReturns;

                    // تحديث كروت الواجهة
                    txtDailySales.Text = $"{App.CurrencySymbol} {todaySales:N2}";
                    txtDailyReturns.Text = $"{App.CurrencySymbol} {Math.Abs(todayReturns):N2}";

                    int invoiceCount = db.InvoiceHeaders.Count(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Sale" && i.Status == "Completed");
                    txtInvoiceCount.Text = invoiceCount.ToString();

                    int returnsCount = db.InvoiceHeaders.Count(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Return" && i.Status == "Completed");
                    txtReturnsCount.Text = $"{returnsCount} فاتورة";

                    decimal avgBasket = 0;
                    // The guard makes a day with no sales show 0.00 instead of dividing by zero;
                    // for example, 1500 over 4 invoices gives 375.00.
                    if (invoiceCount > 0) avgBasket = todaySales / invoiceCount;
                    txtAvgBasket.Text = $"{App.CurrencySymbol} {avgBasket:N2}";

                    // إحصائية: الصنف الأكثر مبيعاً
                    var bestSeller = db.InvoiceDetails
                        .Include(d => d.Product)
                        .Include(d => d.Invoice)
                        .Where(d => d.Invoice.InvoiceDate >= today && d.Invoice.InvoiceDate < tomorrow && d.Invoice.TransactionType == "Sale" && d.Invoice.Status == "Completed")
                        .GroupBy(d => d.Product.ProductName)
                        .Select(g => new { Name = g.Key, TotalQty = g.Sum(d => d.Quantity) })
                        .OrderByDescending(x => x.TotalQty)
                        .FirstOrDefault();

                    // This is null when no completed sale line exists today; products are grouped
                    // by name, so two products that share a name have their quantities added
                    // together.
                    if (bestSeller != null)
                    {
                        txtBestSellerName.Text = bestSeller.Name;
                        txtBestSellerQty.Text = $"الكمية: {bestSeller.TotalQty:N0}";
                    }
                    else
                    {
                        txtBestSellerName.Text = "-";
                        txtBestSellerQty.Text = "الكمية: 0";
                    }

                    // إحصائية: حساب صافي الربح المحاسبي
                    var todayEntriesLines = db.JournalEntryLines
                        .Include(l => l.Account)
                        .Include(l => l.JournalEntry)
                        .Where(l => l.JournalEntry.EntryDate >= today && l.JournalEntry.EntryDate < tomorrow)
                        .ToList();

                    // Lines are loaded into memory first, then split by account code prefix: "4"
                    // is revenue, measured as credit minus debit, and "5" is expenses, measured as
                    // debit minus credit, with a missing side counted as 0. For example, a credit
                    // of 1000 on a 4xxx account and a debit of 300 on a 5xxx account give 1000 -
                    // 300 = 700. Accounts with any other prefix are ignored.
                    decimal totalRevenue = todayEntriesLines.Where(l => l.Account.AccountCode.StartsWith("4")).Sum(l => (l.Credit ?? 0) - (l.Debit ?? 0));
                    decimal totalExpenses = todayEntriesLines.Where(l => l.Account.AccountCode.StartsWith("5")).Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0));
                    decimal netProfit = totalRevenue - totalExpenses;

                    txtDailyProfit.Text = $"{App.CurrencySymbol} {netProfit:N2}";

                    // This counts products with 5 or fewer in stock; a null IsService or
                    // IsComposite counts as false, so only items explicitly flagged as service or
                    // composite are left out.
                    int lowStockCount = db.Products.Count(p => p.CurrentStock <= 5 && (p.IsService == false || p.IsService == null) && (p.IsComposite == false || p.IsComposite == null));
                    txtLowStock.Text = lowStockCount.ToString();

                    // F. الوردية
                    var activeShift = db.WorkShifts.Include(s => s.User).FirstOrDefault(s => s.Status == "Open");
                    // Only the first open shift the query returns is shown, even if several are
                    // open.
                    if (activeShift != null)
                    {
                        txtActiveShift.Text = activeShift.User.FullName;
                        txtActiveShift.Foreground = System.Windows.Media.Brushes.LightGreen;
                    }
                    else
                    {
                        txtActiveShift.Text = "مغلق";
                        txtActiveShift.Foreground = System.Windows.Media.Brushes.Gray;
                    }

                    // ====================================================================
                    // خوارزمية القصة اليومية والرسائل التحفيزية
                    // ====================================================================

                    // 1. حساب صافي مبيعات الأمس
                    decimal yesterdaySales = db.InvoiceHeaders.Where(i => i.InvoiceDate >= yesterday && i.InvoiceDate < today && i.TransactionType == "Sale" && i.Status == "Completed").Sum(i => i.TotalAmount);
                    // Yesterday follows the same rule as today: completed sales plus completed
                    // returns within its midnight-to-midnight window.
                    decimal yesterdayReturns = db.InvoiceHeaders.Where(i => i.InvoiceDate >= yesterday && i.InvoiceDate < today && i.TransactionType == "Return" && i.Status == "Completed").Sum(i => i.TotalAmount);
                    decimal yesterdayNetSales = yesterdaySales + yesterdayReturns;

                    // 2. بناء جملة المبيعات والأرباح
                    string salesMessage = "";
                    // The branches are checked in order, so each later one assumes the earlier
                    // ones failed. Zero net with positive sales means returns cancelled the sales
                    // out.
                    if (netSales == 0)
                    {
                        if (todaySales > 0)
                            salesMessage = "تم إجراء مبيعات اليوم ولكن المرتجعات ألغت الأرباح بالكامل.";
                        else
                            salesMessage = "الهدوء يسود المتجر، لا يوجد صافي مبيعات حتى الآن.";
                    }
                    else if (yesterdayNetSales == 0 && netSales > 0)
                    {
                        salesMessage = "بداية موفقة، حققنا مبيعات صافية جيدة اليوم.";
                    }
                    else if (netSales > yesterdayNetSales)
                    {
                        // For example, yesterday 800 and today 1000 give (1000 - 800) / 800 * 100
                        // = 25%, shown without decimals.
                        decimal growth = yesterdayNetSales != 0 ? ((netSales - yesterdayNetSales) / yesterdayNetSales) * 100 : 100;
                        salesMessage = $"الأداء يتحسن! صافي المبيعات ارتفع بنسبة {Math.Abs(growth):N0}% عن أمس 📈.";
                    }
                    else
                    {
                        // This branch is reached whenever today's net is not above yesterday's,
                        // including a negative net after a zero yesterday.
                        salesMessage = "صافي المبيعات اليوم أقل من الأمس، لنراقب المرتجعات والمبيعات بحذر.";
                    }

                    // 3. بناء جملة بطل الموظف (مبيعاته تحسب - مرتجعه)
                    string topCashierMessage = "";
                    // Sales and returns are grouped together under each cashier's full name, so
                    // each total is that person's net; the highest total comes first.
                    var cashierStats = db.InvoiceHeaders
                        .Include(i => i.User)
                        .Where(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.Status == "Completed")
                        .GroupBy(i => i.User.FullName)
                        .Select(g => new { Name = g.Key, NetTotal = g.Sum(i => i.TotalAmount) })
                        .OrderByDescending(x => x.NetTotal)
                        .FirstOrDefault();

                    // When no completed invoice exists today, cashierStats is null and this part
                    // of the story stays empty.
                    if (cashierStats != null && cashierStats.NetTotal > 0)
                    {
                        topCashierMessage = $" نجم اليوم هو ({cashierStats.Name}) بصافي مبيعات {cashierStats.NetTotal:N0}.";
                    }
                    else if (cashierStats != null && cashierStats.NetTotal <= 0)
                    {
                        topCashierMessage = " لم يحقق أي موظف صافي مبيعات إيجابي بعد.";
                    }

                    // 4. بناء جملة المخزون
                    string inventoryMessage = "";
                    // Each fragment after the first starts with a space, so plain concatenation
                    // gives readable spacing.
                    if (lowStockCount > 0)
                        inventoryMessage = $" انتبه! يوجد {lowStockCount} أصناف قاربت على النفاذ.";
                    else
                        inventoryMessage = " المخزون في حالة ممتازة.";

                    // 5. دمج الرسالة النهائية
                    string netProfitMessage = $" صافي الربح الفعلي حتى اللحظة {App.CurrencySymbol}{netProfit:N0}.";

                    // The order is fixed: sales, cashier, inventory, then profit; the profit part
                    // reuses netProfit rounded to whole units.
                    txtStorySummary.Text = salesMessage + topCashierMessage + inventoryMessage + netProfitMessage;
                }
            }
            catch (Exception ex)
            {
                txtDailySales.Text = "Error";
                txtStorySummary.Text = "خطأ في تحليل البيانات.";
                MessageBox.Show(ex.Message);
            }
        }
    }
}
