/*
 * Uploads each record whose IsSynced flag is false to a cloud endpoint as one JSON payload:
 * invoices with their lines and payments, shifts, accounts, journal entries, non-service products,
 * customers and vouchers. Shop settings and the results of GetDashboardSummary and GetAIReports go
 * in the same payload. One database context serves the whole pass. On a successful response it
 * flags exactly the rows that were sent as synced and applies plan and permission values from the
 * response body before saving. On a non-success response it updates the client and branch status,
 * the backup expiry date and the stored cloud key instead, and nothing is flagged.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;
using Jaltatec.Models;

namespace Jaltatec.Services
{
    public partial class DataSyncService
    {
        /// <summary>
        /// Returns no result, so the caller cannot tell whether data was sent, skipped or rejected.
        /// Exceptions from the HTTP call and the response handling are swallowed, but exceptions
        /// from the database queries or the key file read before that point are not caught here.
        /// </summary>
        public async Task SyncDataWithCloudAsync()
        {
            // The same context later tracks both the flagged rows and the changed settings, so one
            // SaveChangesAsync call writes them together.
            using var context = new OperaPosDbContext();

            // 1. تجهيز الفواتير
            var invoicesToSync = context.InvoiceHeaders.Where(h => h.IsSynced == false).Select(h => new
            {
                invoice_id = h.InvoiceId,
                invoice_date = h.InvoiceDate,
                transaction_type = h.TransactionType,
                user_id = h.UserId,
                total_amount = h.TotalAmount,
                notes = h.Notes,
                status = h.Status,
                parent_invoice_id = h.ParentInvoiceId,
                details = h.InvoiceDetails.Select(d => new
                {
                    detail_id = d.DetailId,
                    item_id = d.ProductId,
                    quantity = d.Quantity,
                    unit_price = d.UnitTestPrice,
                    total_price = d.TotalPrice
                }).ToList(),
                payments = context.InvoicePayments.Where(p => p.InvoiceId == h.InvoiceId).Select(p => new
                {
                    payment_id = p.PaymentId,
                    payment_method = p.PaymentMethod,
                    amount = p.Amount,
                    payment_date = p.PaymentDate
                }).ToList()
            }).ToList();

            // 2. تجهيز الورديات
            var shiftsToSync = context.WorkShifts.Where(s => s.IsSynced == false).Select(s => new
            {
                shift_id = s.ShiftId,
                user_id = s.UserId,
                cashier_name = context.Users.Where(u => u.UserId == s.UserId).Select(u => u.FullName).FirstOrDefault() ?? "غير معروف",
                status = s.Status,
                start_time = s.StartTime,
                end_time = s.EndTime,
                starting_cash = s.StartingCash,
                total_cash_sales = s.TotalCashSales,
                total_card_sales = s.TotalCardSales,
                closing_cash_declared = s.ClosingCashDeclared
            }).ToList();

            // 3. تجهيز شجرة الحسابات
            var accountsToSync = context.Accounts.Where(a => a.IsSynced == false).Select(a => new
            {
                account_id = a.AccountId,
                account_name = a.AccountName,
                account_code = a.AccountCode,
                parent_account_id = a.ParentAccountId,
                level = a.Level,
                account_type = a.AccountType,
                balance = a.Balance
            }).ToList();

            // 4. تجهيز قيود اليومية
            var journalEntriesToSync = context.JournalEntries.Include(j => j.JournalEntryLines).Where(j => j.IsSynced == false).Select(j => new
            {
                entry_id = j.EntryId,
                entry_date = j.EntryDate,
                description = j.Description,
                reference_id = j.ReferenceId,
                reference_type = j.ReferenceType,
                lines = j.JournalEntryLines.Select(l => new
                {
                    line_id = l.LineId,
                    account_id = l.AccountId,
                    debit = l.Debit,
                    credit = l.Credit,
                    description = l.Description,
                    cost_center_id = l.CostCenterId
                }).ToList()
            }).ToList();


            // 5. تجهيز الأصناف (تشمل المخزون والأسعار)
            var productsToSync = context.Products.Where(p => p.IsService != true && p.IsSynced == false).Select(p => new
            {
                product_id = p.ProductId,
                product_name = p.ProductName,
                barcode = p.Barcode,
                sale_price = p.SalePrice,
                purchase_price = p.PurchasePrice,
                current_stock = p.CurrentStock ?? 0,
                is_variable_weight = p.IsVariableWeight,
                is_service = p.IsService,
                wholesale_price = p.WholesalePrice,
                distributor_price = p.DistributorPrice,
                base_unit_name = p.BaseUnitName,
                has_large_unit = p.HasLargeUnit,
                large_unit_name = p.LargeUnitName,
                large_unit_barcode = p.LargeUnitBarcode,
                large_unit_conversion = p.LargeUnitConversion,
                large_unit_sale_price = p.LargeUnitSalePrice
            }).ToList();

            // Customers and vouchers are not part of this check. Pending customers or vouchers on
            // their own do not start an upload; they go out only when one of these five lists has
            // rows.
            if (invoicesToSync.Count == 0 && shiftsToSync.Count == 0 && accountsToSync.Count == 0 && journalEntriesToSync.Count == 0 && productsToSync.Count == 0)
                return; // لا توجد بيانات جديدة، إنهاء المزامنة

            string deviceId = DeviceInfo.GetDeviceID();
            string cloudKey = "";
            // The key text is trimmed, so a trailing newline in the file does not become part of
            // the key.
            string cloudKeyPath = AppPaths.GetCloudKeyPath();
            if (System.IO.File.Exists(cloudKeyPath))
                cloudKey = System.IO.File.ReadAllText(cloudKeyPath).Trim();
            // Without a non-empty key the method stops here, before settings are read or the
            // network is used, and all pending rows stay pending.
            if (string.IsNullOrEmpty(cloudKey)) return; // إذا لم يكن مسجلاً، لا نتزامن مع السحاب

            // جلب الإعدادات
            var settings = context.AppSettings.FirstOrDefault();
            // When there is no settings row, a fixed placeholder name and an empty currency symbol
            // are used. That symbol is also passed to the summary builders below.
            string companyName = settings?.CompanyName ?? "غير محدد";
            string currency = settings?.CurrencySymbol ?? "";
            DateTime? expiryDate = settings?.CloudBackupExpiryDate;

            // تجهيز الملخص المالي والذكاء الاصطناعي
            var dashboardSummary = GetDashboardSummary(context, currency);
            var aiReports = GetAIReports(context, currency);

            // تصدير العملاء وسندات الصرف والقبض
            var customersToSync = context.Customers.Where(c => c.IsSynced == false).Select(c => new
            {
                customer_id = c.CustomerId,
                customer_name = c.CustomerName,
                phone = c.Phone,
                address = c.Address,
                credit_limit = c.CreditLimit,
                opening_balance = c.OpeningBalance,
                price_tier = c.PriceTier,
                tax_number = c.TaxNumber,
                is_active = c.IsActive
            }).ToList();

            var vouchersToSync = context.Vouchers.Where(v => v.IsSynced == false).Select(v => new
            {
                voucher_id = v.VoucherId,
                voucher_type = v.VoucherType,
                voucher_date = v.VoucherDate,
                amount = v.Amount,
                notes = v.Notes,
                customer_id = v.CustomerId,
                user_id = v.UserId,
                payment_method = v.PaymentMethod,
                bank_name = v.BankName,
                check_number = v.CheckNumber,
                due_date = v.DueDate
            }).ToList();

            // Taken from local settings. A successful response below may overwrite it with the
            // server's value for the next run.
            var isWholesale = settings?.IsWholesale ?? false;

            // The same key is sent as both cloud_key and branch_key. The expiry goes as a
            // date-only year-month-day string, or null when no date is stored. sync_time is taken
            // in UTC.
            var payload = new { 
                device_id = deviceId, 
                cloud_key = cloudKey, 
                branch_key = cloudKey,
                shop_name = companyName, 
                currency = currency, 
                expiry_date = expiryDate?.ToString("yyyy-MM-dd"), 
                sync_time = DateTime.UtcNow, 
                invoices = invoicesToSync, 
                shifts = shiftsToSync, 
                accounts = accountsToSync, 
                journal_entries = journalEntriesToSync,
                products = productsToSync,
                is_wholesale = isWholesale,
                customers = customersToSync,
                vouchers = vouchersToSync,
                dashboard_summary = dashboardSummary,
                ai_reports = aiReports
            };

            // With default serializer options the anonymous members keep their snake_case names
            // exactly as written, and these names become the JSON field names.
            string jsonString = JsonSerializer.Serialize(payload);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // A new client is created on each run and disposed when the method ends.
            using var client = new HttpClient();
            try
            {
                // Network failures and timeouts land in the empty outer catch. No row is flagged
                // in that case, so the whole set is sent again on the next run.
                var response = await client.PostAsync(ApiUrl, content);
                if (response.IsSuccessStatusCode)
                {
                    // تحديث حالة الفواتير والورديات والمحاسبة: فقط ما أُرسل فعلاً في هذا الطلب،
                    // وما حُفظ أثناء الإرسال ينتظر المزامنة التالية
                    var invoiceIds = invoicesToSync.Select(x => x.invoice_id).ToList();
                    var shiftIds = shiftsToSync.Select(x => x.shift_id).ToList();
                    var accountIds = accountsToSync.Select(x => x.account_id).ToList();
                    var entryIds = journalEntriesToSync.Select(x => x.entry_id).ToList();
                    var customerIds = customersToSync.Select(x => x.customer_id).ToList();
                    var voucherIds = vouchersToSync.Select(x => x.voucher_id).ToList();
                    var productIds = productsToSync.Select(x => x.product_id).ToList();
                    foreach (var h in context.InvoiceHeaders.Where(h => invoiceIds.Contains(h.InvoiceId))) h.IsSynced = true;
                    foreach (var s in context.WorkShifts.Where(s => shiftIds.Contains(s.ShiftId))) s.IsSynced = true;
                    foreach (var a in context.Accounts.Where(a => accountIds.Contains(a.AccountId))) a.IsSynced = true;
                    foreach (var j in context.JournalEntries.Where(j => entryIds.Contains(j.EntryId))) j.IsSynced = true;
                    foreach (var c in context.Customers.Where(c => customerIds.Contains(c.CustomerId))) c.IsSynced = true;
                    foreach (var v in context.Vouchers.Where(v => voucherIds.Contains(v.VoucherId))) v.IsSynced = true;
                    foreach (var p in context.Products.Where(p => productIds.Contains(p.ProductId))) p.IsSynced = true;

                    // فك رموز الرد لتحديث الباقة والصلاحيات (الكتالوج المركزي)
                    string responseString = await response.Content.ReadAsStringAsync();
                    // Parse errors are contained in this block, so the sync flags set above are
                    // still saved. GetBoolean and GetInt32 throw when a value has the wrong JSON
                    // type, which ends the block at that property: earlier properties stay applied
                    // and later ones are skipped.
                    try
                    {
                        using var doc = JsonDocument.Parse(responseString);
                        var appSettings = context.AppSettings.FirstOrDefault();
                        if (appSettings != null)
                        {
                            var root = doc.RootElement;
                            if (root.TryGetProperty("is_centralized_catalog", out var icc))
                                appSettings.IsCentralizedCatalog = icc.GetBoolean();
                            if (root.TryGetProperty("has_central_warehouse", out var hcw))
                                appSettings.HasCentralWarehouse = hcw.GetBoolean();
                            // A JSON null plan_type is skipped, so the current plan is kept.
                            if (root.TryGetProperty("plan_type", out var pt) && pt.ValueKind != System.Text.Json.JsonValueKind.Null)
                                appSettings.PlanType = pt.ValueKind != System.Text.Json.JsonValueKind.Null ? pt.GetString() : "basic";
                            if (root.TryGetProperty("is_wholesale", out var iw))
                                appSettings.IsWholesale = iw.GetBoolean();
                            if (root.TryGetProperty("cloud_key", out var ck) && ck.ValueKind != System.Text.Json.JsonValueKind.Null)
                            {
                                var cKeyStr = ck.GetString();
                                // Only a non-empty key that differs from the one just sent
                                // replaces the key file's content, so the next run sends the new
                                // key.
                                if (!string.IsNullOrEmpty(cKeyStr) && cKeyStr != cloudKey)
                                {
                                    System.IO.File.WriteAllText(AppPaths.GetCloudKeyPath(), cKeyStr);
                                    cloudKey = cKeyStr;
                                }
                            }
                            if (root.TryGetProperty("max_products", out var mp))
                            {
                                // An explicit null sets the limit to null. An absent property
                                // leaves the current value unchanged.
                                appSettings.MaxProducts = mp.ValueKind != System.Text.Json.JsonValueKind.Null ? mp.GetInt32() : (int?)null;
                            }
                        }
                    }
                    catch (Exception) { }
                    // Writes the sync flags and any settings changes in one call. This line is
                    // reached even when the response body could not be parsed.
                    await context.SaveChangesAsync();
                }
                else
                {
                    // قراءة الرد لمعرفة الخطأ (مثل التنصيب الصامت لنسخة قديمة لعميل جديد)
                    string errorString = await response.Content.ReadAsStringAsync();
                    try
                    {
                        using var doc = JsonDocument.Parse(errorString);
                        var currentSettings = context.AppSettings.FirstOrDefault();
                        if (currentSettings != null)
                        {
                            var root = doc.RootElement;
                            if (root.TryGetProperty("client_active", out var clientActive))
                                currentSettings.IsClientActive = clientActive.GetBoolean();
                            if (root.TryGetProperty("branch_active", out var branchActive))
                                currentSettings.IsBranchActive = branchActive.GetBoolean();
                            if (root.TryGetProperty("cloud_expiry_date", out var expiryDateElem) && expiryDateElem.ValueKind != System.Text.Json.JsonValueKind.Null)
                            {
                                // An expiry string that DateTime.TryParse cannot read leaves the
                                // stored date as it was.
                                if (DateTime.TryParse(expiryDateElem.GetString(), out DateTime expiry))
                                    currentSettings.CloudBackupExpiryDate = expiry;
                            }
                            if (root.TryGetProperty("cloud_key", out var ck2) && ck2.ValueKind != System.Text.Json.JsonValueKind.Null)
                            {
                                string newCloudKey = ck2.GetString();
                                // The key is compared with the one that was sent. Unlike the
                                // success branch, only the file is updated here and the local
                                // variable is not changed.
                                if (!string.IsNullOrEmpty(newCloudKey) && newCloudKey != cloudKey)
                                {
                                    System.IO.File.WriteAllText(AppPaths.GetCloudKeyPath(), newCloudKey);
                                }
                            }
                            // The save sits inside the parse try. An unreadable error body, a
                            // wrongly typed flag or a missing settings row therefore means no
                            // status change is stored.
                            await context.SaveChangesAsync();
                        }
                    }
                    catch { }
                }
            }
            catch (Exception) { }
        }
    }
}
