/*
 * Runs first-time setup on a new machine: shows the device ID, validates the main licence key and
 * an optional cloud key against it, then writes the key files, migrates and seeds the database,
 * fills the settings row, adds the manager account and optional opening balances, and opens the
 * login window. All input checks return before anything is written, so a rejected key or missing
 * field leaves no trace. An exception during the writes or database work is shown with the inner
 * exception's message when there is one, and the window stays open. ActivateCloudKey is static so
 * other windows can reuse it, and a cloud restore restarts the whole process instead of finishing
 * setup.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class StartupWizardWindow : Window
    {
        public StartupWizardWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to read the ID is swallowed so the window still opens, leaving the
                // fallback text in the box.
                txtMachineID.Text = DeviceInfo.GetDeviceID();
            }
            catch
            {
                txtMachineID.Text = "Unknown-Device";
            }
        }

        private void BtnCopyID_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtMachineID.Text))
            {
                Clipboard.SetText(txtMachineID.Text);
                MessageBox.Show("تم نسخ كود الجهاز.");
            }
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            string licenseKey = txtLicenseKey.Text.Trim();
            // The key is checked against the ID read back from the box, so the displayed value, or
            // the fallback text, is what LicenseManager receives.
            string deviceID = txtMachineID.Text.Trim();

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                MessageBox.Show("الرجاء إدخال مفتاح الترخيص الأساسي.", "خطأ في التفعيل", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Keys of one to four characters after trimming are rejected without calling
            // LicenseManager.
            if (licenseKey.Length < 5)
            {
                MessageBox.Show("مفتاح الترخيص قصير جداً وغير صالح.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // التحقق من الترخيص الأساسي
            DateTime expiryDate;
            bool isWholesale;
            // Besides validity, the call yields the expiry date shown in the success message and
            // the wholesale flag stored in settings.
            bool isValid = LicenseManager.ValidateLicense(licenseKey, deviceID, out expiryDate, out isWholesale);
            
            if (!isValid)
            {
                MessageBox.Show("مفتاح الترخيص الأساسي غير صالح لهذا الجهاز أو منتهي الصلاحية.\nتأكد من نسخ المفتاح بشكل صحيح.", 
                    "خطأ في التفعيل", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A blank cloud key is allowed and leaves cloud backup off with no expiry, but a
            // non-blank key that fails validation stops setup, so the user must correct or clear
            // it.
            string cloudLicenseKey = txtCloudLicenseKey.Text.Trim();
            bool isCloudEnabled = false;
            DateTime? cloudExpiryDate = null;

            // التحقق من ترخيص السحابة إذا تم إدخاله
            if (!string.IsNullOrWhiteSpace(cloudLicenseKey))
            {
                if (cloudLicenseKey.StartsWith("BR-"))
                {
                    isCloudEnabled = true;
                    cloudExpiryDate = DateTime.Now.AddYears(1);
                }
                else if (LicenseManager.ValidateCloudLicense(cloudLicenseKey, deviceID, out DateTime cloudExpiry))
                {
                    isCloudEnabled = true;
                    cloudExpiryDate = cloudExpiry;
                }
                else
                {
                    MessageBox.Show("مفتاح التخزين السحابي الذي أدخلته غير صحيح أو منتهي.\nيرجى التأكد منه، أو مسحه بالكامل لكي تبدأ بدون تفعيل السحابة.", 
                        "خطأ في تفعيل السحابة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // التحقق من البيانات الأساسية
            if (string.IsNullOrWhiteSpace(txtCompanyName.Text))
            {
                MessageBox.Show("الرجاء إدخال اسم الشركة.", "نقص بيانات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The username is trimmed before saving, while the password is hashed exactly as
            // typed.
            if (string.IsNullOrWhiteSpace(txtUsername.Text) || string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBox.Show("الرجاء إدخال اسم المستخدم وكلمة المرور للمدير.", "نقص بيانات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // (1) حفظ ملفات التفعيل في مجلد البيانات الرسمي
                File.WriteAllText(AppPaths.GetLicensePath(), licenseKey);
                // The licence file is written before the database work, so it exists even if
                // migration below throws; the cloud key file is written only for an accepted key.
                if (isCloudEnabled)
                {
                    File.WriteAllText(AppPaths.GetCloudKeyPath(), cloudLicenseKey);
                }

                // (2) إعداد قاعدة البيانات
                using (var context = new OperaPosDbContext())
                {
                    // Migrate brings the schema up to date before seeding and before any table is
                    // read.
                    context.Database.Migrate();
                    DataSeeder.Seed(context);

                    var setting = context.AppSettings.FirstOrDefault();
                    // Settings are kept as a single row: the first one is reused if present,
                    // otherwise a new row is added.
                    if (setting == null)
                    {
                        setting = new AppSetting();
                        context.AppSettings.Add(setting);
                    }

                    setting.CompanyName = txtCompanyName.Text.Trim();
                    setting.CurrencySymbol = txtCurrency.Text.Trim();
                    setting.CompanyAddress = txtAddress.Text.Trim();
                    setting.CompanyPhone = txtPhone.Text.Trim();
                    // Existing printer and logo values are kept; only nulls become empty strings.
                    setting.PrinterName = setting.PrinterName ?? "";
                    setting.LogoPath = setting.LogoPath ?? "";
                    setting.IsFirstRun = false;

                    // تحديث إعدادات السحابة
                    setting.IsCloudBackupEnabled = isCloudEnabled;
                    setting.CloudBackupExpiryDate = cloudExpiryDate;
                    setting.IsWholesale = isWholesale;

                    var newUser = new User
                    {
                        FullName = "المدير العام",
                        Username = txtUsername.Text.Trim(),
                        PasswordHash = SecurityManager.HashPassword(txtPassword.Password),
                        Role = "Manager",
                        IsActive = true,
                        CreatedAt = DateTime.Now
                    };
                    context.Users.Add(newUser);

                    // الأرصدة الافتتاحية
                    decimal.TryParse(txtInitialCash.Text, out decimal initCash);
                    // A failed parse leaves 0, so empty or unreadable input just skips that
                    // balance; parsing follows the current culture.
                    decimal.TryParse(txtInitialStockValue.Text, out decimal initStock);

                    // Either amount above zero creates the entry; e.g. cash 1000 and stock 0 give
                    // one cash debit and a capital credit of 1000.
                    if (initCash > 0 || initStock > 0)
                    {
                        CreateOpeningEntries(context, initCash, initStock);
                    }

                    // Commits the settings, the user and any opening lines; when opening balances
                    // were given, the header save inside CreateOpeningEntries has already
                    // committed what was pending at that point.
                    context.SaveChanges();
                    // The chosen currency applies at once, as after saving the settings screen.
                    App.CurrencySymbol = setting.CurrencySymbol;
                }

                string msg = $"تم إعداد النظام وتفعيله بنجاح حتى تاريخ: {expiryDate:yyyy/MM/dd}\n";
                if (isCloudEnabled) msg += $"التخزين السحابي مفعل حتى تاريخ: {cloudExpiryDate:yyyy/MM/dd}\n";
                msg += "سيتم الآن الانتقال لشاشة تسجيل الدخول.";
                
                MessageBox.Show(msg, "مبروك", MessageBoxButton.OK, MessageBoxImage.Information);

                LoginWindow login = new LoginWindow();
                login.Show();
                this.Close();
            }
            catch (Exception ex)
            {
                // EF Core database update errors usually carry the useful detail in the inner
                // exception, so its message is shown when present.
                string errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                MessageBox.Show("حدث خطأ أثناء حفظ الإعدادات:\n" + errorMessage, "خطأ قاتل", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds one balanced opening entry: cash and, when its account exists, stock are debited
        /// and capital is credited with their sum; e.g. cash 1000 and stock 4000 give debits of
        /// 1000 and 4000 against a 5000 credit. Nothing is added unless accounts with the cash and
        /// capital codes are found.
        /// </summary>
        private void CreateOpeningEntries(OperaPosDbContext context, decimal cash, decimal stock)
        {
            var cashAcc = context.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
            var stockAcc = context.Accounts.FirstOrDefault(a => a.AccountCode == "1150");
            var capitalAcc = context.Accounts.FirstOrDefault(a => a.AccountCode == "3100");

            if (cashAcc != null && capitalAcc != null)
            {
                var entry = new JournalEntry
                {
                    EntryDate = DateTime.Now,
                    Description = "القيد الافتتاحي (رأس المال وبداية المدة)",
                    ReferenceType = "OPENING_BALANCE",
                    ReferenceId = 1
                };
                context.JournalEntries.Add(entry);
                // Saving the header here lets the lines below use the EntryId the database
                // assigns; the lines themselves are committed by the caller's SaveChanges.
                context.SaveChanges();

                decimal totalAssets = 0;

                if (cash > 0)
                {
                    context.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = cashAcc.AccountId, Debit = cash, Credit = 0, Description = "نقد افتتاحي بالصندوق" });
                    totalAssets += cash;
                }
                if (stock > 0 && stockAcc != null)
                {
                    context.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = stockAcc.AccountId, Debit = stock, Credit = 0, Description = "قيمة بضاعة أول المدة" });
                    totalAssets += stock;
                }

                context.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = capitalAcc.AccountId, Debit = 0, Credit = totalAssets, Description = "إثبات رأس المال الافتتاحي" });
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled drops the typed text when it has any character other than a digit or
            // dot; e.g. 5 and . pass, while - and a are dropped.
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void BtnActivateCloud_Click(object sender, RoutedEventArgs e)
        {
            ActivateCloudKey(txtCloudLicenseKey.Text.Trim());
        }

        // Validates a cloud key and saves it to the settings; true only when activation succeeded.
        // Also used by CloudActivationWindow.
        internal static bool ActivateCloudKey(string key)
        {
            // A blank key shows a prompt and returns false without touching settings or files.
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("الرجاء إدخال مفتاح تفعيل السحابة.", "تنبيه");
                return false;
            }

            try
            {
                // The device ID is computed afresh here, and any exception from it or from later
                // steps is reported by the catch, which returns false.
                string deviceId = DeviceInfo.GetDeviceID();
                bool isValid = false;
                
                DateTime expiryDate = DateTime.Now.AddYears(1);
                if (key.StartsWith("BR-")) 
                {
                    isValid = true;
                }
                else 
                {
                    // On this path the out parameter replaces the one-year default set above.
                    isValid = LicenseManager.ValidateCloudLicense(key, deviceId, out expiryDate);
                }

                if (isValid)
                {
                    using (var context = new OperaPosDbContext())
                    {
                        var setting = context.AppSettings.FirstOrDefault();
                        // Activation needs the settings row; without one, nothing is saved and the
                        // method falls through to return false.
                        if (setting != null)
                        {
                            setting.IsCloudBackupEnabled = true;
                            setting.CloudBackupExpiryDate = key.StartsWith("BR-") ? DateTime.Now.AddYears(1) : expiryDate;
                            context.SaveChanges();
                            // المزامنة وحالة السحابة تقرأ المفتاح من ملفه كما يحفظه المعالج
                            File.WriteAllText(AppPaths.GetCloudKeyPath(), key);
                            
                            string expiryStr = key.StartsWith("BR-") ? "صلاحية الفرع مرتبطة باشتراك المركز الرئيسي" : expiryDate.ToString("dd/MM/yyyy");
                            MessageBox.Show($"تم تفعيل النسخ الاحتياطي السحابي بنجاح!\nالصلاحية: {expiryStr}", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                            return true;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("مفتاح التفعيل غير صالح أو منتهي الصلاحية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ: " + ex.Message, "خطأ");
            }

            return false;
        }

        private void BtnRestoreCloud_Click(object sender, RoutedEventArgs e)
        {
            CloudRestoreWindow win = new CloudRestoreWindow();
            // Only a true dialog result counts as a finished restore; the app then starts a new
            // copy of its own executable and shuts this one down so the restored data is read by a
            // fresh process.
            if (win.ShowDialog() == true)
            {
                MessageBox.Show("تمت استعادة البيانات بنجاح! سيتم إعادة تشغيل النظام الآن.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                Application.Current.Shutdown();
            }
        }
    }
}
