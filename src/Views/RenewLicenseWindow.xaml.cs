/*
 * Shows this machine's device ID so the user can copy it and request a key, then checks an entered
 * key against that ID with LicenseManager.ValidateLicense. On success the key is written to the
 * AppPaths license file and the returned wholesale flag is stored in the first AppSettings row.
 * The window then opens a fresh LoginWindow and closes itself, while the exit button shuts down
 * the whole application.
 */
using Jaltatec.Helpers;
using Jaltatec.Models;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Jaltatec.Views
{
    public partial class RenewLicenseWindow : Window
    {
        /// <summary>
        /// An optional message replaces the text in txtMessage; null or empty keeps whatever the
        /// XAML defines.
        /// </summary>
        public RenewLicenseWindow(string message = null)
        {
            InitializeComponent();

            // عرض كود الماكينة في خانة النص المخصصة
            txtMachineId.Text = DeviceInfo.GetDeviceID();

            if (!string.IsNullOrEmpty(message))
            {
                txtMessage.Text = message;
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtMachineId.Text);
            MessageBox.Show("تم نسخ رقم الجهاز بنجاح. أرسله للإدارة الآن.", "تم النسخ", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string inputKey = txtNewKey.Text.Trim();
            if (string.IsNullOrEmpty(inputKey))
            {
                MessageBox.Show("الرجاء إدخال مفتاح التفعيل أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The ID is read back from the text box filled in the constructor, so validation uses
            // exactly the value the user saw and copied.
            string myMachineId = txtMachineId.Text;

            // 1. التحقق من صحة مفتاح التفعيل على هذا الجهاز بالذات
            if (LicenseManager.ValidateLicense(inputKey, myMachineId, out DateTime expiry, out bool isWholesale))
            {
                // The file write comes first. If the database step then throws, the key is already
                // saved, the error box appears and this window stays open.
                try
                {
                    // 2. حفظ مفتاح التفعيل في الملف المحلي
                    File.WriteAllText(AppPaths.GetLicensePath(), inputKey);

                    // 3. تحديث وضع (جملة / تجزئة) في قاعدة البيانات بناءً على نتيجة الفك
                    using (var db = new OperaPosDbContext())
                    {
                        var settings = db.AppSettings.FirstOrDefault();
                        // With no settings row, none is created and the wholesale flag is not
                        // recorded.
                        if (settings != null)
                        {
                            settings.IsWholesale = isWholesale;
                            db.SaveChanges();
                        }
                    }

                    MessageBox.Show($"تم تفعيل النظام بنجاح!\nالترخيص صالح لغاية: {expiry:yyyy-MM-dd}", "تفعيل ناجح", MessageBoxButton.OK, MessageBoxImage.Information);

                    // 4. فتح شاشة تسجيل الدخول
                    LoginWindow login = new LoginWindow();
                    login.Show();
                    this.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"حدث خطأ أثناء حفظ التفعيل:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("المفتاح الذي أدخلته غير صالح أو لا يطابق رقم هذا الجهاز.", "مفتاح خاطئ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
