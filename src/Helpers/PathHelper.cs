using System;
using System.IO;

namespace Jaltatec.Helpers
{
    public static class PathHelper
    {
        // نحدد اسم مجلد أساسي للبرنامج
        private const string AppFolderName = "JaltaTec_POS";

        /// <summary>
        /// Returns the app folder under roaming application data and makes sure it exists, so
        /// callers can write into it at once.
        /// </summary>
        public static string GetConfigPath()
        {
            // 1. تحديد المسار: C:\Users\Name\AppData\Roaming\JaltaTec_POS
            string roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appPath = Path.Combine(roamingPath, AppFolderName);

            // 2. التأكد من وجود المجلد، وإنشاؤه إذا لم يوجد
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }

            return appPath;
        }

        // دالة مساعدة لجلب مسار الملف فقط (مثل database.config.enc)
        public static string GetFilePath(string fileName)
        {
            // Goes through GetConfigPath on every call, so the folder exists before any file path
            // is returned.
            return Path.Combine(GetConfigPath(), fileName);
        }
    }
}
