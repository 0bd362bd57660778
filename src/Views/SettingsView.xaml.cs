/*
 * Settings screen that loads company details, scale options and the receipt printer into its
 * controls, lets the user pick a logo and writes everything back to the first AppSettings row.
 * Printer and COM port lists are filled first because restoring saved values only selects entries
 * already in those lists. The license panel reads the key file under roaming application data,
 * validates it against this machine's ID and colours a status label. Saving a new key validates it
 * before overwriting that file and then reloads the panel.
 */
using Microsoft.Win32;
using Jaltatec.Helpers;
using Jaltatec.Models;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jaltatec.Views
{
    public partial class SettingsView : UserControl
    {
        // نستخدم هذا المتغير لتخزين مسار الصورة المختارة
        private string _selectedLogoPath = null;
        /// <summary>
        /// Row read by LoadSettings, or an unsaved default instance when the table is empty;
        /// BtnSave_Click loads its own copy from a new context instead of using this one.
        /// </summary>
        private AppSetting _currentSettings;

        public SettingsView()
        {
            // Order matters: LoadSettings can only select the saved COM port and printer after
            // LoadInstalledPrinters has put them into the combo boxes.
            InitializeComponent();
            LoadInstalledPrinters(); // تحميل الطابعات
            LoadSettings();
            LoadLicenseInfo();
        }

        private void LoadLicenseInfo()
        {
            try
            {
                // 1. جلب الكود الفريد
                string id = DeviceInfo.GetDeviceID();

                // 2. عرضه في الخانة المخصصة
                txtMachineID.Text = id;

                // 3. قراءة ملف الترخيص
                string path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "JaltaTec_POS",
                        "license.key"
                        );

                // BtnUpdateLicense_Click writes this same path, so a newly saved key shows up here
                // when the panel reloads.
                if (File.Exists(path))
                {
                    // Surrounding whitespace is trimmed before validation, matching the trim
                    // applied to a typed key.
                    string key = File.ReadAllText(path).Trim();
                    txtLicenseKey.Text = key;

                    if (LicenseManager.ValidateLicense(key, id, out DateTime expiry, out bool isWholesale))
                    {
                        // TimeSpan.Days drops the fractional day: an expiry 30 days and 20 hours
                        // away gives 30, which fails the greater-than-30 test and shows the orange
                        // warning, while 31 days gives green.
                        int daysLeft = (expiry - DateTime.Now).Days;

                        // تحديث النص والتلوين بناءً على المتبقي
                        if (daysLeft > 30)
                        {
                            lblLicenseStatus.Text = $"فعال ✔️ (ينتهي في {expiry:yyyy/MM/dd})";
                            lblLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00C851")); // أخضر
                        }
                        else
                        {
                            lblLicenseStatus.Text = $"فعال ⚠️ (ينتهي قريباً - متبقي {daysLeft} يوم)";
                            lblLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800")); // برتقالي تحذيري
                        }
                    }
                    else
                    {
                        // A rejected key is left in txtLicenseKey so the user can see and edit it.
                        lblLicenseStatus.Text = "الترخيص منتهي أو غير صالح ❌";
                        lblLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4444")); // أحمر
                    }
                }
                else
                {
                    // في حال المسح البرمجي أو تلف الملف
                    txtLicenseKey.Text = "";
                    lblLicenseStatus.Text = "لا يوجد ملف ترخيص ❌";
                    lblLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4444")); // أحمر
                }
            }
            catch (Exception)
            {
                // Any exception in the steps above, such as an unreadable file or a failure
                // getting the device ID, ends here with only a red label and no dialog.
                lblLicenseStatus.Text = "خطأ في قراءة الترخيص";
                lblLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4444"));
            }
        }

        // حدث نسخ كود الجهاز تلقائياً عند الضغط
        private void BtnCopyID_Click(object sender, RoutedEventArgs e)
        {
            // An empty ID box means nothing is copied and no message appears.
            if (!string.IsNullOrEmpty(txtMachineID.Text))
            {
                Clipboard.SetText(txtMachineID.Text);
                MessageBox.Show("تم نسخ كود الجهاز (Machine ID) بنجاح.\nيمكنك الآن لصقه وإرساله لفريق الدعم لتجديد الاشتراك.", "تم النسخ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // حفظ الترخيص الجديد (مع تحديث العرض فوراً)
        private void BtnUpdateLicense_Click(object sender, RoutedEventArgs e)
        {
            string newKey = txtLicenseKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(newKey))
            {
                MessageBox.Show("الرجاء إدخال مفتاح التفعيل الجديد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 1. فحص صحة الكود الجديد قبل حفظه
                string currentId = DeviceInfo.GetDeviceID();
                // The key is validated before writing, so an entry that fails the check never
                // replaces the stored file.
                if (LicenseManager.ValidateLicense(newKey, currentId, out DateTime expiry, out bool isWholesale))
                {
                    // 2. حفظ الكود في الملف
                    string filePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "JaltaTec_POS"
                    );

                    // The folder is created on demand, since File.WriteAllText throws when the
                    // target directory does not exist.
                    if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);

                    File.WriteAllText(Path.Combine(filePath, "license.key"), newKey);

                    // 3. تحديث واجهة الإعدادات لتعكس التغيير الجديد مباشرة
                    LoadLicenseInfo();

                    // LoadLicenseInfo has already re-read the file and recoloured the status label
                    // by the time this message appears.
                    MessageBox.Show($"تم تحديث الترخيص بنجاح! \nصالح حتى تاريخ: {expiry:yyyy/MM/dd}", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("المفتاح الذي أدخلته غير صالح أو لا يطابق هذا الجهاز.", "خطأ في التفعيل", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from getting the device ID, validating or writing the file are all
                // reported through this one message.
                MessageBox.Show("حدث خطأ أثناء فحص الترخيص: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void LoadInstalledPrinters()
        {
            // Both lists are cleared first, so calling this again does not duplicate entries.
            cmbPrinters.Items.Clear();
            // جلب قائمة الطابعات من النظام
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbPrinters.Items.Add(printer);
            }

            cmbComPorts.Items.Clear();
            foreach (string port in System.IO.Ports.SerialPort.GetPortNames())
            {
                cmbComPorts.Items.Add(port);
            }
            // The first port is preselected as a default; LoadSettings later replaces it if the
            // saved port is still present.
            if (cmbComPorts.Items.Count > 0)
            {
                cmbComPorts.SelectedIndex = 0;
            }


        }

        private void LoadSettings()
        {
            using (var db = new OperaPosDbContext())
            {
                // With no row in the table, a new AppSetting is used only to fill the controls; it
                // is not added to the database here.
                _currentSettings = db.AppSettings.FirstOrDefault() ?? new AppSetting();

                txtCompanyName.Text = _currentSettings.CompanyName;
                txtAddress.Text = _currentSettings.CompanyAddress;
                txtPhone.Text = _currentSettings.CompanyPhone;
                txtCurrency.Text = _currentSettings.CurrencySymbol;

                // The logo is shown only if its stored path still points at an existing file;
                // otherwise the no-logo placeholder keeps its XAML state.
                if (!string.IsNullOrEmpty(_currentSettings.LogoPath) && File.Exists(_currentSettings.LogoPath))
                {
                    DisplayLogo(_currentSettings.LogoPath);
                }

                chkEnableScale.IsChecked = _currentSettings.IsScaleEnabled;

                // A saved port that is no longer attached is not in the list, so the first port
                // chosen earlier stays selected.
                if (!string.IsNullOrEmpty(_currentSettings.ScaleComPort) && cmbComPorts.Items.Contains(_currentSettings.ScaleComPort))
                {
                    cmbComPorts.SelectedItem = _currentSettings.ScaleComPort;
                }
            }

            // تحميل الطابعة المحفوظة في قائمة الاختيار
            var savedPrinter = Properties.Settings.Default.DefaultPrinter;
            // The selection is restored from the application settings store, not from the
            // PrinterName column that BtnSave_Click also writes; a printer no longer installed
            // leaves nothing selected.
            if (!string.IsNullOrEmpty(savedPrinter) && cmbPrinters.Items.Contains(savedPrinter))
            {
                cmbPrinters.SelectedItem = savedPrinter;
            }
        }

        // --- اختيار الصورة ---
        private void BtnUploadLogo_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Image Files|*.jpg;*.jpeg;*.png";

            if (openFileDialog.ShowDialog() == true)
            {
                // The picked file is only remembered and previewed here; it is copied into
                // application data when the settings are saved.
                _selectedLogoPath = openFileDialog.FileName;
                DisplayLogo(_selectedLogoPath);
            }
        }

        /// <summary>
        /// OnLoad caching reads the whole image into memory during EndInit, so the source file is
        /// not held open afterwards. Any failure, such as a bad path or unreadable image, is
        /// swallowed and leaves the previous image and placeholder unchanged.
        /// </summary>
        private void DisplayLogo(string path)
        {
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                imgLogo.Source = bitmap;
                txtNoLogo.Visibility = Visibility.Collapsed;
            }
            catch { /* تجاهل خطأ الصورة */ }
        }
        // --- حفظ الإعدادات ---
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var db = new OperaPosDbContext())
                {
                    // Edits the first row, adding one only when the table is empty, so repeated
                    // saves keep updating that same row.
                    var settings = db.AppSettings.FirstOrDefault();
                    if (settings == null)
                    {
                        settings = new AppSetting();
                        db.AppSettings.Add(settings);
                    }

                    settings.CompanyName = txtCompanyName.Text;
                    settings.CompanyAddress = txtAddress.Text;
                    settings.CompanyPhone = txtPhone.Text;
                    settings.CurrencySymbol = txtCurrency.Text;

                    // حفظ اسم الطابعة المختارة في الداتابيس
                    settings.PrinterName = cmbPrinters.SelectedItem?.ToString() ?? "";
                    settings.IsScaleEnabled = chkEnableScale.IsChecked ?? false;
                    settings.ScaleComPort = cmbComPorts.SelectedItem?.ToString() ?? "";

                    // --- منطق نسخ الصورة إلى مجلد التطبيق (Data) ---
                    if (!string.IsNullOrEmpty(_selectedLogoPath) && _selectedLogoPath != settings.LogoPath)
                    {
                        // 1. تحديد مجلد الهدف داخل ويندوز (AppData)
                        string destFolder = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "JaltaTec_POS",
                            "Logos"
                        );

                        // 2. إنشاء المجلد إذا لم يكن موجوداً
                        if (!Directory.Exists(destFolder))
                            Directory.CreateDirectory(destFolder);

                        // 3. إنشاء اسم ملف فريد (لتجنب الكاش)
                        string fileName = $"Logo_{DateTime.Now.Ticks}{Path.GetExtension(_selectedLogoPath)}";
                        // Ticks give each copy a distinct name such as Logo_<ticks>.png, keeping
                        // the source extension, so an earlier logo file is not replaced.
                        string destPath = Path.Combine(destFolder, fileName);

                        // 4. نسخ الملف
                        File.Copy(_selectedLogoPath, destPath, true);

                        // 5. حفظ المسار الجديد في قاعدة البيانات
                        settings.LogoPath = destPath;
                    }
                    // -----------------------------------------------

                    db.SaveChanges();

                    // تحديث الرمز المالي فورياً في النظام بعد الحفظ
                    App.CurrencySymbol = settings.CurrencySymbol;
                }

                // حفظ اسم الطابعة في إعدادات البرنامج (خارج الداتابيس لسرعة الوصول)
                if (cmbPrinters.SelectedItem != null)
                {
                    // Only a non-null selection updates the stored default printer, so with
                    // nothing selected the previous value stays here while the database column is
                    // set to an empty string.
                    Properties.Settings.Default.DefaultPrinter = cmbPrinters.SelectedItem.ToString();
                    // Save persists the value, so LoadSettings can restore the selection the next
                    // time this view is created.
                    Properties.Settings.Default.Save();
                }

                MessageBox.Show("تم حفظ الإعدادات بنجاح. قد تتطلب بعض الإعدادات (مثل الميزان) إغلاق وفتح شاشة المبيعات لتطبيقها.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);

                // GetWindow returns the window hosting this control; when that is not a
                // MainWindow, the company info refresh is skipped.
                MainWindow main = Window.GetWindow(this) as MainWindow;
                if (main != null) main.LoadCompanyInfo();
            }
            catch (Exception ex)
            {
                // Any failure, including the logo copy or SaveChanges, lands here. Because
                // App.CurrencySymbol is assigned only after SaveChanges succeeds, it stays
                // unchanged when saving fails.
                MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //Currency
        private void BtnManageCurrencies_Click(object sender, RoutedEventArgs e)
        {
            CurrencyManagerWindow win = new CurrencyManagerWindow();
            // Opened modally, so this view waits until the currency window closes.
            win.ShowDialog();
        }
    }
}
