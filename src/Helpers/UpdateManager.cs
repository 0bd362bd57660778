/*
 * Reads a remote JSON file with "version" and "url" keys and, when its version differs from
 * CurrentVersion, returns the download link. A caller can pass that link to DownloadAndInstall,
 * which saves the installer to the temp folder, starts it and shuts the application down.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace Jaltatec.Helpers
{
    public class UpdateManager
    {
        // روابط التحديث
        public static string CurrentVersion = "1.0.0";
        private static string VersionFileUrl => Properties.Settings.Default.UpdateVersionFileUrl;

        public static async Task<string> CheckForUpdates()
        {
            // إذا كان الرابط غير معرف، توقف
            if (string.IsNullOrEmpty(VersionFileUrl)) return null;

            // Any network, parse or missing-key error ends in the same null as "no update", so
            // callers cannot tell the two apart.
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync(VersionFileUrl);
                    JObject data = JObject.Parse(json);

                    string latestVersion = data["version"].ToString();
                    string downloadUrl = data["url"].ToString();

                    // This is a plain string comparison, so an older remote version such as
                    // "0.9.0" also counts as an update.
                    if (latestVersion != CurrentVersion)
                    {
                        return downloadUrl; // يوجد تحديث
                    }
                }
            }
            catch { }
            return null; // لا يوجد تحديث أو حدث خطأ
        }

        public static async Task DownloadAndInstall(string setupUrl)
        {
            try
            {
                // The fixed file name means each download overwrites the previous installer.
                string tempPath = Path.Combine(Path.GetTempPath(), "JaltaTec_Setup.exe");

                using (HttpClient client = new HttpClient())
                {
                    byte[] fileBytes = await client.GetByteArrayAsync(setupUrl);
                    File.WriteAllBytes(tempPath, fileBytes);
                }

                // تشغيل ملف التحديث
                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                // Shutdown runs only after the installer process starts; if starting it throws,
                // the message box appears and the application keeps running.
                Application.Current.Shutdown(); // إغلاق البرنامج ليتمكن الملف من التحديث
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل تحميل التحديث: " + ex.Message);
            }
        }
    }
}
