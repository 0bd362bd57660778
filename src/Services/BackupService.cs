/*
 * Makes a full SQL Server backup of the named database in a fixed folder and returns the file's
 * path. It creates the folder if needed and builds a file name from the device id, the database
 * name and the current time to the minute. It then runs BACKUP DATABASE through the EF context
 * with parameters and a 300-second timeout. Any failure is rethrown as a new Exception that keeps
 * only the message text.
 */
using System;
using System.IO;
using Microsoft.Data.SqlClient;
using Jaltatec.Models;
using Microsoft.EntityFrameworkCore;

namespace Jaltatec.Services
{
    public class BackupService
    {
        // مجلد النسخ على قرص SQL Server (تقرأ منه الاستعادة من السحابة أيضاً)
        public const string BackupDirectory = @"C:\JaltaTec_Backups";

        // (1) النسخ الاحتياطي المحلي (ملف .bak)
        public string GenerateLocalBackup(string databaseName = "JaltaTec")
        {
            try
            {
                // تحديد مسار التخزين (C:\JaltaTec_Backups)
                string backupDir = BackupDirectory;
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                string deviceId = Helpers.DeviceInfo.GetDeviceID();
                // Names go down only to the minute, so two backups in the same minute target the
                // same file, and INIT with FORMAT overwrites it instead of appending.
                string fileName = $"{deviceId}_{databaseName}_{DateTime.Now:yyyy-MM-dd_HH-mm}.bak";
                string fullPath = Path.Combine(backupDir, fileName);

                // إعداد الاستعلام لعمل النسخة الاحتياطية
                string backupQuery = @"
                    BACKUP DATABASE @databaseName 
                    TO DISK = @fullPath 
                    WITH FORMAT, INIT, 
                    NAME = @backupName, 
                    SKIP, NOREWIND, NOUNLOAD, STATS = 10";

                using var db = new OperaPosDbContext();
                // إعطاء وقت كافٍ لأن ملف النسخة الاحتياطية قد يكون كبيراً
                db.Database.SetCommandTimeout(300); 
                db.Database.ExecuteSqlRaw(backupQuery,
                    new SqlParameter("@databaseName", databaseName),
                    new SqlParameter("@fullPath", fullPath),
                    new SqlParameter("@backupName", $"{databaseName} - Full Backup"));
                
                return fullPath;
            }
            catch (Exception ex)
            {
                // The caught exception is not attached as InnerException, so the caller sees only
                // its Message with the Arabic prefix.
                throw new Exception("فشل إنشاء النسخة الاحتياطية المحلية: " + ex.Message);
            }
        }

    }
}
