/*
 * Starts the WPF application and chooses its first window. It first hooks three global exception
 * handlers that append errors to a log file. It then makes up to three attempts to migrate and
 * seed the database, read the settings, and open the setup wizard, the license renewal window or
 * the login window. If every attempt throws, it shows the last error and shuts down. Otherwise it
 * starts the background task manager and then checks for updates. CurrentUser, UpdateUrl and
 * CurrencySymbol are static values shared with the rest of the program, and OnExit stops the
 * background manager.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;
using Jaltatec.Models;
using Jaltatec.Services;
using Jaltatec.Views;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Jaltatec
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only after a first window has opened, so it stays null when startup fails.
        /// OnExit checks for that null.
        /// </summary>
        private BackgroundTaskManager _backgroundTaskManager;
        public static User CurrentUser { get; set; }
        /// <summary>
        /// Stays null unless the update check returns a value; a failed check leaves it unchanged.
        /// </summary>
        public static string UpdateUrl { get; set; } = null;

        /// <summary>
        /// Keeps the "$" default when the stored setting is null or empty.
        /// </summary>
        public static string CurrencySymbol { get; set; } = "$";

        /// <summary>
        /// Being async void lets the retry delay and the update check await without freezing the
        /// dispatcher.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // -------------------------------------------------------------
            // 1. دوال اصطياد الأخطاء البرمجية (Global Exception Handlers)
            // -------------------------------------------------------------
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // These are registered before any database work, so anything thrown later in startup
            // or afterwards reaches the log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // -------------------------------------------------------------
            // 2. نظام الاتصال والتفعيل
            // -------------------------------------------------------------
            bool isConnected = false;
            // This allows three attempts in total with a delay only between them, so the worst
            // case adds two 2-second waits.
            int retryCount = 3;
            string lastError = "";

            // The loop ends as soon as a window has been shown or the attempts run out.
            while (retryCount > 0 && !isConnected)
            {
                try
                {
                    using (var db = new OperaPosDbContext())
                    {
                        // Migrations run before seeding and before reading settings, so the tables
                        // exist when they are queried.
                        db.Database.Migrate();
                        DataSeeder.Seed(db);

                        var settings = db.AppSettings.FirstOrDefault();
                        // A missing settings row or the first-run flag opens the wizard and skips
                        // the license check and login. Background services still start afterwards.
                        if (settings == null || settings.IsFirstRun)
                        {
                            new StartupWizardWindow().Show();
                            isConnected = true;
                            break;
                        }

                        // التحقق من إعداد العملة
                        if (!string.IsNullOrEmpty(settings.CurrencySymbol))
                        {
                            CurrencySymbol = settings.CurrencySymbol;
                        }

                        // An invalid or expired license opens the renewal window with the reason,
                        // instead of the login window.
                        if (!CheckLicense(out string errorMsg))
                        {
                            new RenewLicenseWindow(errorMsg).Show();
                            isConnected = true;
                            break;
                        }

                        new LoginWindow().Show();
                        isConnected = true;
                    }
                }
                catch (Exception ex)
                {
                    // Only the latest failure's message is kept for the final error box.
                    lastError = ex.Message;
                    retryCount--;
                    if (retryCount > 0)
                    {
                        // No wait after the last failed attempt, so the fatal message appears at
                        // once.
                        await Task.Delay(2000);
                    }
                }
            }

            // -------------------------------------------------------------
            // 3. نهاية السيناريو: الفشل المطلق
            // -------------------------------------------------------------
            if (!isConnected)
            {
                MessageBox.Show(
                    $"حدث خطأ في الاتصال بقاعدة البيانات رغم عدة محاولات.\n" +
                    $"يرجى التأكد من أن خدمة (SQL Server) قيد التشغيل.\n\n" +
                    $"تفاصيل الخطأ:\n{lastError}",
                    "خطأ قاتل", MessageBoxButton.OK, MessageBoxImage.Error);

                // Returning here skips the background services and the update check.
                this.Shutdown();
                return;
            }

            // -------------------------------------------------------------
            // 4. تشغيل الخدمات الخلفية
            // -------------------------------------------------------------
            try
            {
                _backgroundTaskManager = new BackgroundTaskManager();
                _backgroundTaskManager.Start();
            }
            catch (Exception ex)
            {
                // A background failure only warns; the window already opened stays usable.
                MessageBox.Show("حدث خطأ أثناء تشغيل الخدمات الخلفية: " + ex.Message, "تنبيه النظام", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // -------------------------------------------------------------
            // 5. فحص التحديثات بصمت في الخلفية
            // -------------------------------------------------------------
            await CheckUpdateSilent();
        }

        // --- مصيدة خطأ #1: أخطاء الواجهة الرسومية (WPF UI Thread) ---
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the application running instead of ending it.
            e.Handled = true;
            LogErrorToFile(e.Exception);

            MessageBox.Show(
                "عذراً، حدث خطأ غير متوقع وتم تسجيله لحله لاحقاً. يمكنك متابعة العمل بأمان.",
                "تنبيه النظام",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // --- مصيدة خطأ #2: أخطاء الخلفية الفاتكة (AppDomain) ---
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not logged.
            if (e.ExceptionObject is Exception ex)
            {
                LogErrorToFile(ex);
            }
        }

        // --- مصيدة خطأ #3: أخطاء المهام غير المراقبة (Async/Await) ---
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marks the task exception as observed before logging it.
            e.SetObserved();
            LogErrorToFile(e.Exception);
        }

        /// <summary>
        /// Any failure while writing is swallowed, so the exception handlers that call this never
        /// throw themselves.
        /// </summary>
        private void LogErrorToFile(Exception ex)
        {
            try
            {
                // The log sits under the user's application data folder.
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaltaTec_POS", "ErrorLogs.txt");
                string logMessage = $"[{DateTime.Now}] {ex.Message}\n{ex.StackTrace}\n-----------------------------------\n";
                File.AppendAllText(logPath, logMessage);
            }
            catch { }
        }

        private async Task CheckUpdateSilent()
        {
            try
            {
                UpdateUrl = await UpdateManager.CheckForUpdates();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops background work before the base shutdown runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (_backgroundTaskManager != null)
            {
                _backgroundTaskManager.Stop();
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Returns true only when the license file exists, the key validates for this device's ID,
        /// and the expiry is not before today. On every false result errorMessage holds the reason
        /// shown in the renewal window.
        /// </summary>
        private bool CheckLicense(out string errorMessage)
        {
            errorMessage = "";

            try
            {
                string licenseFile = AppPaths.GetLicensePath();

                if (!File.Exists(licenseFile))
                {
                    errorMessage = "لم يتم العثور على ملف الترخيص. يرجى إدخال مفتاح التفعيل من جديد.";
                    return false;
                }

                // Trim drops surrounding whitespace or a trailing newline from the stored key.
                string savedKey = File.ReadAllText(licenseFile).Trim();
                string myDeviceId = DeviceInfo.GetDeviceID();

                DateTime expirationDate;
                // The second out value is discarded.
                bool isValid = LicenseManager.ValidateLicense(savedKey, myDeviceId, out expirationDate, out _);

                if (!isValid)
                {
                    errorMessage = "مفتاح الترخيص المحفوظ غير صالح، أو أنه مرتبط بجهاز آخر.";
                    return false;
                }

                // Comparing with Today lets a license that expires today still pass.
                if (expirationDate < DateTime.Today)
                {
                    errorMessage = $"لقد انتهى اشتراك البرنامج بتاريخ {expirationDate:yyyy-MM-dd}. يرجى التجديد للاستمرار.";
                    return false;
                }

                // For an expiry at midnight five days ahead and a current time of 10:00, 4.58 days
                // remain, so the warning shows 4. A license expiring today gives a negative span
                // and shows no warning.
                if ((expirationDate - DateTime.Now).TotalDays < 7)
                {
                    if ((expirationDate - DateTime.Now).TotalDays > 0)
                    {
                        MessageBox.Show(
                            $"تنبيه: سينتهي ترخيص البرنامج خلال {(int)(expirationDate - DateTime.Now).TotalDays} أيام.",
                            "قرب انتهاء الصلاحية",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from reading or validating becomes a failed check, which leads to
                // the renewal window.
                errorMessage = "حدث خطأ غير متوقع أثناء قراءة الترخيص:\n" + ex.Message;
                return false;
            }
        }
    }
}
