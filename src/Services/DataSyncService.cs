/*
 * Builds an end-of-day sales summary from the local database and uploads it, together with a fresh
 * local backup file, to the sync server. SyncUnsavedDataAsync drives the flow: it first checks
 * appsettings.json and stops in multi-tenant mode, then reads the currency symbol, builds the
 * summary with GetDashboardSummary and passes it to SendEodReportWithBackupAsync. The upload needs
 * a cloud key file and, when that key is present, creates the backup. The caller deletes the
 * backup file only after the server accepts the upload.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace Jaltatec.Services
{
    public partial class DataSyncService
    {
        public async Task SyncUnsavedDataAsync()
        {
            try
            {
                // The setting is found with a case-insensitive regex over the raw file text,
                // allowing any whitespace around the colon. When the file is missing or the flag
                // is not literally true, sync carries on.
                if (File.Exists("appsettings.json"))
                {
                    string configText = File.ReadAllText("appsettings.json");
                    var match = Regex.Match(configText, "\"IsMultiTenant\"\\s*:\\s*true", RegexOptions.IgnoreCase);
                    if (match.Success) return; // إيقاف المزامنة التلقائية للشركات
                }

                using var context = new OperaPosDbContext();

                // The symbol comes from the first AppSettings row, and the fixed default is used
                // when there is no row or its symbol is null.
                string currencySymbol = context.AppSettings.AsNoTracking().FirstOrDefault()?.CurrencySymbol ?? "ر.ي";

                var dashboardSummary = GetDashboardSummary(context, currencySymbol);

                // A null path means no cloud key was found, so nothing was sent and there is
                // nothing to delete.
                string backupFilePath = await SendEodReportWithBackupAsync(dashboardSummary, currencySymbol);

                // حذف ملف النسخة الاحتياطية بعد الإرسال الناجح لتوفير المساحة
                if (!string.IsNullOrEmpty(backupFilePath) && File.Exists(backupFilePath))
                {
                    // The upload stream is already closed at this point, because its using scope
                    // ended when the upload method returned, so the delete is not blocked by an
                    // open handle.
                    File.Delete(backupFilePath);
                }
            }
            catch (Exception ex)
            {
                // Every step above, from the config read to the upload, ends here on failure.
                // Nothing is rethrown, and after a failed upload the backup file stays on disk.
                MessageBox.Show($"خطأ عام في أتمتة الإرسال: {ex.Message}");
            }
        }

        /// <summary>
        /// يأخذ نسخة احتياطية محلية ويرسلها مع ملخص اليوم لخادم المزامنة، ويعيد مسار ملف النسخة.
        /// بدون مفتاح ربط سحابي لا يُرسل شيء ويعيد null.
        /// </summary>
        private async Task<string> SendEodReportWithBackupAsync(SyncDashboardSummary summary, string currencySymbol)
        {
            string cloudKeyPath = Helpers.AppPaths.GetCloudKeyPath();
            string cloudKey = File.Exists(cloudKeyPath) ? File.ReadAllText(cloudKeyPath).Trim() : "";
            // The key is checked before the backup is generated, so a device without a key does no
            // backup work at all.
            if (string.IsNullOrEmpty(cloudKey)) return null;

            string backupFilePath = new BackupService().GenerateLocalBackup();

            using var form = new MultipartFormDataContent();
            // The form fields are cloud_key, device_id, currency, summary (the summary as JSON)
            // and backup (the file under its own name). If the summary builder failed and returned
            // null, it is serialized as the JSON literal null.
            form.Add(new StringContent(cloudKey), "cloud_key");
            form.Add(new StringContent(Helpers.DeviceInfo.GetDeviceID()), "device_id");
            form.Add(new StringContent(currencySymbol ?? ""), "currency");
            form.Add(new StringContent(JsonSerializer.Serialize(summary)), "summary");
            // The stream stays open until the method returns, which covers the whole PostAsync
            // call.
            using var backupStream = File.OpenRead(backupFilePath);
            form.Add(new StreamContent(backupStream), "backup", Path.GetFileName(backupFilePath));

            using var client = new HttpClient();
            // The endpoint is the configured server URL with the upload path appended directly, so
            // the setting should not end with a slash.
            var response = await client.PostAsync(Properties.Settings.Default.SyncServerUrl + "/api/upload-eod-report", form);
            // فشل الإرسال يرمي استثناء فيبقى ملف النسخة
            response.EnsureSuccessStatusCode();
            // The path is returned only after a success status, which is the caller's sign that it
            // may delete the file.
            return backupFilePath;
        }

        private SyncDashboardSummary GetDashboardSummary(OperaPosDbContext context, string currencySymbol)
        {
            try
            {
                // Every today query uses the half-open range from midnight today up to midnight
                // tomorrow, and the yesterday queries use yesterday up to today, so no invoice is
                // counted on both days.
                DateTime today = DateTime.Today;
                DateTime yesterday = today.AddDays(-1);
                DateTime tomorrow = today.AddDays(1);

                // 1. المبيعات الحقيقية اليوم مقابل الفواتير الواردة
                decimal grossSales = context.InvoiceHeaders.AsNoTracking()
                    .Where(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Sale" && i.Status == "Completed")
                    .Sum(i => i.TotalAmount);

                // Only completed invoices count. A Return invoice is selected by TransactionType
                // and summed with the same TotalAmount field as sales.
                decimal returnsVal = context.InvoiceHeaders.AsNoTracking()
                    .Where(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Return" && i.Status == "Completed")
                    .Sum(i => i.TotalAmount);

                // Returns are added, not subtracted, so net sales drop below gross only when
                // return totals are stored as negative amounts.
                decimal netSales = grossSales + returnsVal;

                int invoicesCount = context.InvoiceHeaders.AsNoTracking()
                    .Count(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Sale" && i.Status == "Completed");

                int returnsCount = context.InvoiceHeaders.AsNoTracking()
                    .Count(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.TransactionType == "Return" && i.Status == "Completed");

                // Average basket is gross sales over the sale count, for example 900 over 3
                // invoices gives 300. With no sales it is 0, which avoids dividing by zero.
                decimal avgBasket = invoicesCount > 0 ? grossSales / invoicesCount : 0m;

                // 2. نجم اليوم المطلق (الأكثر مبيعاً من حيث العدد)
                var bestSeller = context.InvoiceDetails.AsNoTracking()
                    .Include(d => d.Product)
                    .Include(d => d.Invoice)
                    .Where(d => d.Invoice.InvoiceDate >= today && d.Invoice.InvoiceDate < tomorrow && d.Invoice.TransactionType == "Sale" && d.Invoice.Status == "Completed")
                    .GroupBy(d => d.Product.ProductName)
                    .Select(g => new { Name = g.Key, TotalQty = g.Sum(d => d.Quantity) })
                    .OrderByDescending(x => x.TotalQty)
                    .FirstOrDefault();

                // 3. صافي الربح التشغيلي الذكي (الإيرادات الفعلية - المصروفات تشغيلية فعالة)
                var accounts = context.JournalEntryLines.AsNoTracking()
                    .Include(l => l.Account)
                    .Include(l => l.JournalEntry)
                    .Where(l => l.JournalEntry.EntryDate >= today && l.JournalEntry.EntryDate < tomorrow)
                    .ToList();

                // Revenue accounts start with 4 and count credit minus debit, and expense accounts
                // start with 5 and count debit minus credit, with a null side read as zero.
                // Example: a revenue credit of 1000 and an expense debit of 300 give a net profit
                // of 700.
                decimal totalRev = accounts.Where(l => l.Account.AccountCode.StartsWith("4")).Sum(l => (l.Credit ?? 0) - (l.Debit ?? 0));
                decimal totalExp = accounts.Where(l => l.Account.AccountCode.StartsWith("5")).Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0));
                decimal netProfit = totalRev - totalExp;

                // 4. شريط الأمان (الأصناف القريبة من الانتهاء)
                int lowStock = context.Products.AsNoTracking()
                    .Count(p => p.CurrentStock <= 5 && (p.IsService == false || p.IsService == null) && (p.IsComposite == false || p.IsComposite == null));

                // 5. الوردية النشطة
                var activeShift = context.WorkShifts.AsNoTracking()
                    .Include(s => s.User)
                    .Where(s => s.Status == "Open")
                    .FirstOrDefault();

                // With no open shift, the closed label is shown. The query has no ordering, so
                // when several shifts are open, the database decides which one is reported.
                string activeShiftName = activeShift != null ? activeShift.User.FullName : "مغلق";

                // 6. المقارنة التعدديّة: أمس الفعلي مقابل اليوم (صافي الإيرادات)
                decimal yesterdayGross = context.InvoiceHeaders.AsNoTracking()
                    .Where(i => i.InvoiceDate >= yesterday && i.InvoiceDate < today && i.TransactionType == "Sale" && i.Status == "Completed")
                    .Sum(i => i.TotalAmount);

                decimal yesterdayReturns = context.InvoiceHeaders.AsNoTracking()
                    .Where(i => i.InvoiceDate >= yesterday && i.InvoiceDate < today && i.TransactionType == "Return" && i.Status == "Completed")
                    .Sum(i => i.TotalAmount);

                // Yesterday's net figure is built the same way as today's, so the two can be
                // compared directly.
                decimal yesterdayNetSales = yesterdayGross + yesterdayReturns;

                // توليد القصة الذكية من صافي المبيعات
                string trendText = "";
                // The branches are checked in order: zero net today, then a first day after a zero
                // yesterday, then growth, and otherwise decline or no change. Equal non-zero
                // values fall into the last branch.
                if (netSales == 0)
                {
                    if (grossSales > 0)
                        trendText = "تم إجراء مبيعات اليوم ولكن المرتجعات ألغت الأرباح بالكامل. ";
                    else
                        trendText = "الهدوء يسود المتجر، لا يوجد صافي مبيعات حتى الآن. ";
                }
                else if (yesterdayNetSales == 0 && netSales > 0)
                {
                    trendText = "بداية موفقة، حققنا مبيعات صافية جيدة اليوم. ";
                }
                else if (netSales > yesterdayNetSales)
                {
                    // Example: 200 yesterday and 300 today give (100 / 200) × 100 = 50%. With -100
                    // yesterday and 50 today the result is -150, and Math.Abs turns it into 150
                    // for display.
                    decimal percent = yesterdayNetSales != 0 ? ((netSales - yesterdayNetSales) / yesterdayNetSales) * 100m : 100m;
                    trendText = $"الأداء يتحسن! صافي المبيعات ارتفع بنسبة {Math.Abs(percent):N0}% عن أمس 📈. ";
                }
                else
                {
                    trendText = "صافي المبيعات اليوم أقل من الأمس، لنراقب المرتجعات والمبيعات بحذر. ";
                }

                // تكريم أفضل موظف مبيعات عبر الفواتير
                string topSalespersonText = "";
                // This query does not filter by TransactionType, so each user's total is their
                // sales plus their returns for today. Users are grouped by full name.
                var topSalespersonInvoices = context.InvoiceHeaders.AsNoTracking()
                    .Include(i => i.User)
                    .Where(i => i.InvoiceDate >= today && i.InvoiceDate < tomorrow && i.Status == "Completed")
                    .GroupBy(i => i.User.FullName)
                    .Select(g => new { Name = g.Key, NetTotal = g.Sum(i => i.TotalAmount) })
                    .OrderByDescending(x => x.NetTotal)
                    .FirstOrDefault();

                // When there are no completed invoices today, the result is null and the
                // salesperson sentence is left empty.
                if (topSalespersonInvoices != null && topSalespersonInvoices.NetTotal > 0)
                {
                    topSalespersonText = $" نجم اليوم هو ({topSalespersonInvoices.Name}) بصافي مبيعات {topSalespersonInvoices.NetTotal:N0}.";
                }
                else if (topSalespersonInvoices != null && topSalespersonInvoices.NetTotal <= 0)
                {
                    topSalespersonText = " لم يحقق أي موظف صافي مبيعات إيجابي بعد.";
                }

                // Each sentence fragment carries its own spacing, so the story can be built by
                // plain concatenation in the order trend, salesperson, stock, profit.
                string stockWarning = lowStock > 0 ? $" انتبه! يوجد {lowStock} أصناف قاربت على النفاذ." : " المخزون في حالة ممتازة.";
                string profitWarning = $" صافي الربح الفعلي حتى اللحظة {currencySymbol} {netProfit:N0}.";

                return new SyncDashboardSummary
                {
                    GrossSales = grossSales,
                    ReturnsVal = returnsVal,
                    NetSales = netSales,
                    InvoicesCount = invoicesCount,
                    ReturnsCount = returnsCount,
                    AvgBasket = avgBasket,
                    BestSellerName = bestSeller?.Name ?? "-",
                    BestSellerQty = bestSeller?.TotalQty ?? 0m,
                    NetProfit = netProfit,
                    LowStockCount = lowStock,
                    ActiveShiftName = activeShiftName,
                    StorySummary = trendText + topSalespersonText + stockWarning + profitWarning
                };
            }
            catch (Exception ex)
            {
                // The method returns null on any error, and the caller passes that null on without
                // checking it.
                MessageBox.Show($"خطأ في توليد بيانات الذكاء الاصطناعي: {ex.Message}");
                return null;
            }
        }
    }
}
