/*
 * Builds the day-grouped list of recent money movements and drives the cloud-backup button.
 * LoadRecentTransactions queries journal lines posted to the liquid-asset accounts in the current
 * date range and keeps one line per journal entry. It filters them by _currentFilter, labels each
 * with GetDescription and binds them, grouped by day, to lbTransactions. The cloud-backup click
 * handlers call CheckServerForRenewedKeyAsync, which writes the AppSettings row and the key file.
 * CheckCloudBackupStatus then reads both back to set the button's text, colour and enabled state,
 * so it must run after the server check has saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System.Net.Http;
using System.Text.Json;

namespace Jaltatec.Views
{
    public partial class AccountsView : UserControl
    {
        /// <summary>
        /// Depends on GetDateRange and _currentFilter, both held elsewhere in the class. If none of
        /// the four account codes exists, nothing is bound, and lbTransactions keeps whatever it
        /// showed before.
        /// </summary>
        private void LoadRecentTransactions()
        {
            var range = GetDateRange();
            using (var context = new OperaPosDbContext())
            {
                // Each lookup is a separate query. A missing code leaves its id null, and null ids
                // are kept out of liquidAssetIds.
                var cashId = context.Accounts.FirstOrDefault(a => a.AccountCode == "1110")?.AccountId;
                var bankId = context.Accounts.FirstOrDefault(a => a.AccountCode == "1120")?.AccountId;
                var customersId = context.Accounts.FirstOrDefault(a => a.AccountCode == "1130")?.AccountId;
                var checksId = context.Accounts.FirstOrDefault(a => a.AccountCode == "1140")?.AccountId;

                var liquidAssetIds = new List<int>();
                if (cashId != null) liquidAssetIds.Add(cashId.Value);
                if (bankId != null) liquidAssetIds.Add(bankId.Value);
                if (customersId != null) liquidAssetIds.Add(customersId.Value);
                if (checksId != null) liquidAssetIds.Add(checksId.Value);

                if (liquidAssetIds.Any())
                {
                    // Fetch transactions in range
                    var transactions = context.JournalEntryLines
                        .Include(l => l.JournalEntry)
                        .Where(l => liquidAssetIds.Contains(l.AccountId) &&
                                    l.JournalEntry.EntryDate >= range.Start &&
                                    l.JournalEntry.EntryDate <= range.End)
                        .ToList();

                    // To avoid duplicates from joined journals, group by JournalEntry ID
                    var groupedEntries = transactions.GroupBy(l => l.EntryId);

                    // Reduces each journal entry to one row. A line on cash, bank or checks is
                    // preferred over the customers line, and an entry that only touched customers
                    // falls back to its first line. Example: an entry with a cash debit of 100 and
                    // a customers credit of 100 yields only the cash line.
                    var finalTransactions = new List<JournalEntryLine>();
                    foreach (var group in groupedEntries)
                    {
                        var liquidLine = group.FirstOrDefault(l => l.AccountId == cashId || 
                                                                 l.AccountId == bankId || 
                                                                 l.AccountId == checksId);
                        if (liquidLine != null)
                            finalTransactions.Add(liquidLine);
                        else 
                            finalTransactions.Add(group.First());
                    }

                    // Apply Filter
                    if (_currentFilter == "Income")
                        finalTransactions = finalTransactions.Where(l => l.Debit > 0).ToList();
                    else if (_currentFilter == "Expense")
                        finalTransactions = finalTransactions.Where(l => l.Credit > 0).ToList();

                    // The filter above tests the chosen line: Income keeps debit > 0, Expense
                    // keeps credit > 0, and any other filter value keeps every row. Amount is the
                    // debit when it is positive and the credit otherwise. A null ReferenceId shows
                    // as 0 and a null EntryDate as the current time. GetDescription runs once per
                    // row and may issue further queries each time.
                    var flatList = finalTransactions
                        .OrderByDescending(l => l.JournalEntry.EntryDate)
                        .Select(l => new SimpleTransaction
                        {
                            Id = l.JournalEntry.ReferenceId ?? 0,
                            Date = l.JournalEntry.EntryDate ?? DateTime.Now,
                            Description = GetDescription(context, l, l.JournalEntry.Description, cashId, bankId, customersId, checksId),
                            Amount = l.Debit > 0 ? (l.Debit ?? 0) : (l.Credit ?? 0),
                            IsIncoming = (l.Debit ?? 0) > 0
                        }).ToList();

                    // Groups by calendar day, and the header holds the date and the row count.
                    // Groups appear in first-seen order of the descending list, so the newest day
                    // comes first and rows inside each day stay newest first.
                    var grouped = flatList
                        .GroupBy(x => x.Date.Date)
                        .Select(g => new DateGroupedTransactions
                        {
                            Date = g.Key,
                            HeaderTitle = $"{g.Key:dd/MM/yyyy} - (عدد العمليات: {g.Count()})",
                            Transactions = g.ToList()
                        }).ToList();

                    // Replaces the whole ItemsSource, so earlier groups are not kept.
                    lbTransactions.ItemsSource = grouped;
                }
            }
        }

        /// <summary>
        /// Branches are tested in order: return, then withdrawal/expense, then sale, then the
        /// fallback "description - method". Each test also matches keywords in mainDesc, so an
        /// entry can take a branch by its description even when ReferenceType differs.
        /// </summary>
        private string GetDescription(OperaPosDbContext context, JournalEntryLine line, string mainDesc, int? cashId, int? bankId, int? customersId, int? checksId)
        {
            // The payment label comes only from the account of the chosen line. Lines on any other
            // account keep the default label.
            string paymentMethod = "غير محدد";
            if (line.AccountId == cashId) paymentMethod = "نقدي";
            else if (line.AccountId == bankId) paymentMethod = "بطاقة/فيزا";
            else if (line.AccountId == customersId) paymentMethod = "آجل (ذمم عملاء)";
            else if (line.AccountId == checksId) paymentMethod = "شيك آجل";

            // An empty or null description is replaced here, so the Contains calls below never
            // receive null and the fallback always has text.
            if (string.IsNullOrEmpty(mainDesc)) mainDesc = "عملية مالية";

            if (line.JournalEntry.ReferenceType == "Invoice_Return" || mainDesc.Contains("مرتجع"))
            {
                // Treats the entry's ReferenceId as an invoice id. It collects product names from
                // every InvoiceDetails row with that InvoiceId, and each row costs one query.
                var returnedItems = context.InvoiceDetails
                    .Where(d => d.InvoiceId == line.JournalEntry.ReferenceId)
                    .Select(d => d.Product.ProductName)
                    .ToList();

                if (returnedItems.Any())
                {
                    // Names are joined with the Arabic comma into a single line.
                    string names = string.Join("، ", returnedItems);
                    return $"إعادة ({paymentMethod}) لـ {names}";
                }
                return $"إعادة ({paymentMethod}) (منتجات مختلفة)";
            }
            else if (line.JournalEntry.ReferenceType == "Withdrawal" || line.JournalEntry.ReferenceType == "EXPENSE" || mainDesc.Contains("مصروف") || mainDesc.Contains("سحب"))
            {
                // Returned as stored, without the payment-method suffix.
                return mainDesc;
            }
            else if (line.JournalEntry.ReferenceType == "Invoice_Sale" || mainDesc.Contains("مبيعات فاتورة"))
            {
                // A credit sale on the customers account. The customer name is appended only when
                // the line carries a CustomerId and Find locates that customer.
                if (line.AccountId == customersId)
                {
                    string custName = "";
                    if (line.CustomerId != null)
                    {
                        // Find checks entities already tracked by this context before querying the
                        // database.
                        var cust = context.Customers.Find(line.CustomerId.Value);
                        if (cust != null)
                            custName = " - العميل: " + cust.CustomerName;
                    }
                    return $"مبيعات آجلة{custName} (فاتورة #{line.JournalEntry.ReferenceId})";
                }
                else
                {
                    string extraInfo = "";
                    // Only cash lines with a reference get a currency note. It uses the first Cash
                    // payment of that invoice and shows it only when CurrencyCode is set and is
                    // not "LOCAL". Example: ForeignAmount 12.5 formatted with "0.##" prints
                    // "12.5", and 50 prints "50".
                    if (line.AccountId == cashId && line.JournalEntry.ReferenceId != null)
                    {
                        var pay = context.InvoicePayments.FirstOrDefault(p => p.InvoiceId == line.JournalEntry.ReferenceId.Value && p.PaymentMethod == "Cash");
                        if (pay != null && !string.IsNullOrEmpty(pay.CurrencyCode) && pay.CurrencyCode != "LOCAL")
                        {
                            // The leading newline puts the currency note on its own line under the
                            // sale text.
                            extraInfo = $" \n[استُلمت كـ: {pay.ForeignAmount:0.##} {pay.CurrencyCode} بسعر صرف {pay.ExchangeRate}]";
                        }
                    }
                    return $"مبيعات فاتورة #{line.JournalEntry.ReferenceId} ({paymentMethod}){extraInfo}";
                }
            }

            return $"{mainDesc} - {paymentMethod}";
        }

        /// <summary>
        /// RefreshData runs only when the dialog returns true. A cancelled dialog leaves the view
        /// unchanged.
        /// </summary>
        private void BtnAddExpense_Click(object sender, RoutedEventArgs e)
        {
            var win = new AddExpenseWindow();
            if (win.ShowDialog() == true) RefreshData();
        }

        /// <summary>
        /// The dialog result is ignored and no refresh follows.
        /// </summary>
        private void BtnFraudAnalysis_Click(object sender, RoutedEventArgs e)
        {
            var win = new FraudAnalysisWindow();
            win.ShowDialog();
        }

        private void BtnInventoryAI_Click(object sender, RoutedEventArgs e)
        {
            var win = new InventoryAIWindow();
            win.ShowDialog();
        }

        /// <summary>
        /// Like BtnCloudBackup_Click, but it re-enables the button before reading the result. On
        /// auto-activation the "checking" text stays until CheckCloudBackupStatus replaces it.
        /// </summary>
        private async void BtnCloudBackup_Click1(object sender, RoutedEventArgs e) {
            BtnCloudBackup.Content = "جاري التحقق من السحابة... ⏳";
            BtnCloudBackup.IsEnabled = false;

            bool isAutoActivated = await CheckServerForRenewedKeyAsync();

            BtnCloudBackup.IsEnabled = true;

            if (isAutoActivated)
            {
                MessageBox.Show("تم اكتشاف تجديد لاشتراكك من منصة أخرى! تم تفعيل المزامنة آلياً.", "تجديد آلي", MessageBoxButton.OK, MessageBoxImage.Information);
                CheckCloudBackupStatus();
            }
            else
            {
                // Restore text
                BtnCloudBackup.Content = "تفعيل النسخ السحابي ☁\uFE0F";

                // Open Activation Window
                var win = new CloudActivationWindow();
                if (win.ShowDialog() == true)
                {
                    CheckCloudBackupStatus();
                }
            }
        }

        /// <summary>
        /// The button stays disabled during the server call, so repeated clicks cannot start
        /// parallel checks. On success only CheckCloudBackupStatus decides whether it is enabled
        /// again. If that method throws, its catch leaves the button disabled.
        /// </summary>
        private async void BtnCloudBackup_Click(object sender, RoutedEventArgs e) {
            BtnCloudBackup.Content = "جاري التحقق من السحابة... ⏳";
            BtnCloudBackup.IsEnabled = false;

            bool isAutoActivated = await CheckServerForRenewedKeyAsync();

            if (isAutoActivated)
            {
                MessageBox.Show("تم تحديث حالة اشتراكك بنجاح! السحابة تعمل الآن.", "تحديث الحالة", MessageBoxButton.OK, MessageBoxImage.Information);
                CheckCloudBackupStatus();
            }
            else
            {
                BtnCloudBackup.Content = "إدارة النسخ السحابي ☁\uFE0F";
                BtnCloudBackup.IsEnabled = true;

                var win = new CloudActivationWindow();
                // A cancelled activation dialog skips the status refresh, so the button keeps the
                // manage text set above.
                if (win.ShowDialog() == true)
                {
                    CheckCloudBackupStatus();
                }
            }
        }

        /// <summary>
        /// Returns true only when the server's is_valid is true. A failed HTTP status, a false or
        /// missing status, a key rejected locally, or any exception gives false. When it returns
        /// false because is_valid is false or absent, the settings row and the key file have
        /// already been updated.
        /// </summary>
        private async Task<bool> CheckServerForRenewedKeyAsync()
        {
            try
            {
                // The context is opened before the request and disposed when the method returns by
                // any path.
                using var context = new OperaPosDbContext();
                string currentMachineId = Helpers.DeviceInfo.GetDeviceID();
                string apiUrl = Properties.Settings.Default.LicensingServerUrl + "/api/check-license";

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("ngrok-skip-browser-warning", "true");
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                var payload = new { machine_id = currentMachineId };
                var content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync(apiUrl, content);
                if (!response.IsSuccessStatusCode) return false;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A missing or false status returns before any database write. If status is not a
                // JSON boolean, GetBoolean throws, and the catch below turns that into false.
                if (!root.TryGetProperty("status", out var statusProp) || !statusProp.GetBoolean()) return false;

                // If cloud_key is missing, GetProperty throws. If it is JSON null, the StartsWith
                // call below throws. Both end in the catch and return false.
                string newCloudKey = root.GetProperty("cloud_key").GetString();

                bool isKeyValidLocally = false;
                // This one-year default survives only for BR- keys. For other keys,
                // ValidateCloudLicense must assign the out parameter, which replaces it.
                DateTime expiryDate = DateTime.Now.AddYears(1);

                // Keys with the BR- prefix count as valid without calling ValidateCloudLicense.
                if (newCloudKey.StartsWith("BR-"))
                {
                    isKeyValidLocally = true;
                }
                else
                {
                    isKeyValidLocally = Helpers.LicenseManager.ValidateCloudLicense(newCloudKey, currentMachineId, out expiryDate);
                }
                if (!isKeyValidLocally) return false;

                bool isServerValid = false;
                if (root.TryGetProperty("is_valid", out var serverValidProp))
                    isServerValid = serverValidProp.GetBoolean();

                // The first AppSettings row serves as the single settings record, and one is
                // created when the table is empty.
                var settings = context.AppSettings.FirstOrDefault();
                if (settings == null) { settings = new Jaltatec.Models.AppSetting(); context.AppSettings.Add(settings); }
                // Backup is marked enabled whatever is_valid says. The two active flags below keep
                // their stored values when the server omits them.
                settings.IsCloudBackupEnabled = true;

                if (root.TryGetProperty("client_active", out var clActiveProp))
                    settings.IsClientActive = clActiveProp.GetBoolean();

                if (root.TryGetProperty("branch_active", out var brActiveProp))
                    settings.IsBranchActive = brActiveProp.GetBoolean();

                // The server's expiry date wins when present and non-null. A value that does not
                // parse leaves the stored date unchanged. When the date is absent or null, the
                // local expiry is used; for example, a BR- key then gets now plus one year.
                if (root.TryGetProperty("cloud_expiry_date", out var expiryProp) && expiryProp.ValueKind != JsonValueKind.Null)
                {
                    if (DateTime.TryParse(expiryProp.GetString(), out DateTime parsedDate))
                        settings.CloudBackupExpiryDate = parsedDate;
                }
                else
                {
                    settings.CloudBackupExpiryDate = expiryDate;
                }
                // The settings are saved before the file write. If writing the key file throws,
                // the database keeps the update and the method returns false.
                await context.SaveChangesAsync();

                // The key file at AppPaths.GetCloudKeyPath is overwritten with the new key, and
                // CheckCloudBackupStatus later requires it to be non-blank.
                if (isServerValid || isKeyValidLocally)
                    System.IO.File.WriteAllText(Helpers.AppPaths.GetCloudKeyPath(), newCloudKey);

                // The result follows the server's is_valid, not the local key check.
                return isServerValid;
            }
            catch (Exception) { }

            return false;
        }


        /// <summary>
        /// A variant that ignores is_valid and the active flags and returns true as soon as the key
        /// passes the local check. It reads the body before testing the status code and saves
        /// synchronously.
        /// </summary>
        private async Task<bool> CheckServerForRenewedKeyAsync1()
        {
            try
            {

                string currentMachineId = Helpers.DeviceInfo.GetDeviceID();
                string apiUrl = Properties.Settings.Default.LicensingServerUrl + "/api/check-license";

                using var client = new HttpClient();

                // Header to bypass the Ngrok warning page
                client.DefaultRequestHeaders.Add("ngrok-skip-browser-warning", "true");
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                var payload = new { machine_id = currentMachineId };
                var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");

                // Send the request
                var response = await client.PostAsync(apiUrl, content);
                var jsonString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    return false;

                var jsonResponse = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonString);

                // GetProperty throws when status is missing. The catch turns that into false.
                if (!jsonResponse.GetProperty("status").GetBoolean())
                    return false;

                string newCloudKey = jsonResponse.GetProperty("cloud_key").GetString();

                bool isKeyValidLocally = false;
                DateTime expiryDate = DateTime.Now.AddYears(1);

                if (newCloudKey.StartsWith("BR-"))
                {
                    isKeyValidLocally = true;
                }
                else
                {
                    isKeyValidLocally = Helpers.LicenseManager.ValidateCloudLicense(newCloudKey, currentMachineId, out expiryDate);
                }

                if (!isKeyValidLocally)
                    return false;

                using var context = new OperaPosDbContext();
                // A row that has not been saved is recognised by SettingId 0 and is added.
                var settings = context.AppSettings.FirstOrDefault() ?? new Jaltatec.Models.AppSetting();
                if (settings.SettingId == 0) context.AppSettings.Add(settings);

                settings.IsCloudBackupEnabled = true;
                // A BR- key gets one year from now, and any other key gets the date from
                // ValidateCloudLicense.
                settings.CloudBackupExpiryDate = newCloudKey.StartsWith("BR-") ? DateTime.Now.AddYears(1) : expiryDate;
                context.SaveChanges();

                System.IO.File.WriteAllText(Helpers.AppPaths.GetCloudKeyPath(), newCloudKey);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no settings row exists, and the catch leaves the button as it was on
        /// any exception. The button is green and disabled only when backup is enabled, the key is
        /// not expired, and both client and branch are active. Otherwise the message comes from the
        /// first failing check, in this order: enabled, client, branch, expiry.
        /// </summary>
        private void CheckCloudBackupStatus()
        {
            try
            {
                using var context = new OperaPosDbContext();
                var settings = context.AppSettings.FirstOrDefault();

                if (settings != null)
                {
                    bool isEnabled = settings.IsCloudBackupEnabled;
                    // Compares dates only, so a key is still valid on its expiry day. Expiry on
                    // the 10th is valid on the 10th and expired on the 11th. A null expiry counts
                    // as not expired, and the .Value read in the valid branch then throws, which
                    // the catch absorbs.
                    bool isExpired = settings.CloudBackupExpiryDate.HasValue && settings.CloudBackupExpiryDate.Value.Date < DateTime.Now.Date;

                    bool clientActive = settings.IsClientActive;
                    bool branchActive = settings.IsBranchActive;

                    string cloudKeyPath = Helpers.AppPaths.GetCloudKeyPath();
                    // A missing or blank key file overrides the stored flag and shows the
                    // activation prompt.
                    if (!System.IO.File.Exists(cloudKeyPath) || string.IsNullOrWhiteSpace(System.IO.File.ReadAllText(cloudKeyPath)))
                    {
                        isEnabled = false;
                    }

                    if (isEnabled && !isExpired && clientActive && branchActive)
                    {
                        BtnCloudBackup.Content = $"المزامنة صالحة لغاية {settings.CloudBackupExpiryDate.Value:yyyy/MM/dd}";
                        BtnCloudBackup.IsEnabled = false;
                        BtnCloudBackup.Foreground = new SolidColorBrush(Colors.LightGreen);
                        BtnCloudBackup.BorderBrush = new SolidColorBrush(Colors.LightGreen);
                    }
                    else
                    {
                        BtnCloudBackup.IsEnabled = true;
                        if (!isEnabled)
                        {
                            BtnCloudBackup.Content = "تفعيل المزامنة السحابية ☁\uFE0F";
                            BtnCloudBackup.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00AAFF"));
                            BtnCloudBackup.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00AAFF"));
                        }
                        else if (!clientActive)
                        {
                            BtnCloudBackup.Content = "حساب الشركة الرئيسي موقوف 🚫";
                            BtnCloudBackup.Foreground = new SolidColorBrush(Colors.OrangeRed);
                            BtnCloudBackup.BorderBrush = new SolidColorBrush(Colors.OrangeRed);
                        }
                        else if (!branchActive)
                        {
                            BtnCloudBackup.Content = "هذا الفرع موقوف من الإدارة 🚫";
                            BtnCloudBackup.Foreground = new SolidColorBrush(Colors.OrangeRed);
                            BtnCloudBackup.BorderBrush = new SolidColorBrush(Colors.OrangeRed);
                        }
                        else if (isExpired)
                        {
                            BtnCloudBackup.Content = "المفتاح الرئيسي منتهي - المزامنة متوقفة ⚠\uFE0F";
                            BtnCloudBackup.Foreground = new SolidColorBrush(Colors.OrangeRed);
                            BtnCloudBackup.BorderBrush = new SolidColorBrush(Colors.OrangeRed);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An earlier variant that skips the client and branch flags and the key-file check. An
        /// expired key shows the renew prompt, any other failure shows the activation prompt, and
        /// both leave the button enabled.
        /// </summary>
        private void CheckCloudBackupStatus2()
        {
            try
            {
                using var context = new OperaPosDbContext();
                var settings = context.AppSettings.FirstOrDefault();

                if (settings != null)
                {
                    bool isEnabled = settings.IsCloudBackupEnabled;
                    bool isExpired = settings.CloudBackupExpiryDate.HasValue &&
                                     settings.CloudBackupExpiryDate.Value.Date < DateTime.Now.Date;

                    if (isEnabled && !isExpired)
                    {
                        BtnCloudBackup.Content = $"النسخ السحابي صالح لغاية {settings.CloudBackupExpiryDate.Value:yyyy/MM/dd}";
                        BtnCloudBackup.IsEnabled = false;
                        BtnCloudBackup.Foreground = new SolidColorBrush(Colors.LightGreen);
                        BtnCloudBackup.BorderBrush = new SolidColorBrush(Colors.LightGreen);
                    }
                    else
                    {
                        if (isExpired)
                        {
                            BtnCloudBackup.Content = "انتهى الاشتراك - جدد الآن ⚠\uFE0F";
                            BtnCloudBackup.Foreground = new SolidColorBrush(Colors.OrangeRed);
                            BtnCloudBackup.BorderBrush = new SolidColorBrush(Colors.OrangeRed);
                        }
                        else
                        {
                            BtnCloudBackup.Content = "تفعيل النسخ السحابي ☁\uFE0F";
                            BtnCloudBackup.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00AAFF"));
                            BtnCloudBackup.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00AAFF"));
                        }
                        BtnCloudBackup.IsEnabled = true;
                    }
                }
            }
            catch { }
        }
    }
}
