/*
 * Restores the local database from the newest cloud backup stored for a cloud key. The click
 * handler downloads the backup into the backup folder under a timestamped name. It then connects
 * to master on the configured server and restores over the database named in the connection
 * string, setting it to single-user first and back to multi-user after. Success closes the dialog
 * with true; an exception is shown in a message box, and the button and status are reset in every
 * case.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Data.SqlClient;

namespace Jaltatec.Views
{
    public partial class CloudRestoreWindow : Window
    {
        public CloudRestoreWindow()
        {
            InitializeComponent();
        }

        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            string cloudKey = txtCloudKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(cloudKey))
            {
                MessageBox.Show("الرجاء إدخال مفتاح الربط السحابي.", "تنبيه");
                return;
            }

            // Disabled through the download and restore so a second click can't start a parallel
            // restore; finally re-enables it, including after the early return on a failed
            // download.
            btnRestore.IsEnabled = false;
            try
            {
                txtStatus.Text = "جاري تنزيل النسخة الاحتياطية...";
                Directory.CreateDirectory(Services.BackupService.BackupDirectory);
                // The timestamp, down to seconds, gives each download its own file, so backups
                // from earlier restores stay on disk.
                string backupPath = Path.Combine(Services.BackupService.BackupDirectory, $"cloud_restore_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.bak");

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("Cloud-Key", cloudKey);
                    var response = await client.GetAsync(Properties.Settings.Default.SyncServerUrl + "/api/latest-backup");
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show("لا توجد نسخة احتياطية لهذا المفتاح على السحابة.", "فشل الاستعادة", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    await File.WriteAllBytesAsync(backupPath, await response.Content.ReadAsByteArrayAsync());
                }

                txtStatus.Text = "جاري استعادة قاعدة البيانات...";
                var builder = new SqlConnectionStringBuilder(Properties.Settings.Default.ConnectionString);
                string databaseName = builder.InitialCatalog;
                // RESTORE can't run while connected to the database it replaces, so the command
                // goes through master; databaseName keeps the original catalog name.
                builder.InitialCatalog = "master";

                // لا يمكن الاستعادة وقاعدة البيانات مفتوحة: نغلق الاتصالات ثم نستعيد
                const string restoreQuery = @"
                    IF DB_ID(@databaseName) IS NOT NULL
                    BEGIN
                        DECLARE @single nvarchar(300) = N'ALTER DATABASE ' + QUOTENAME(@databaseName) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE';
                        EXEC (@single);
                    END
                    RESTORE DATABASE @databaseName FROM DISK = @backupPath WITH REPLACE;
                    DECLARE @multi nvarchar(300) = N'ALTER DATABASE ' + QUOTENAME(@databaseName) + N' SET MULTI_USER';
                    EXEC (@multi);";

                // Drops this process's pooled connections, so idle ones to the target database
                // don't hold it open during the restore.
                SqlConnection.ClearAllPools();
                using (var connection = new SqlConnection(builder.ConnectionString))
                using (var command = new SqlCommand(restoreQuery, connection))
                {
                    // Ten minutes, since restoring a large backup can far exceed the default
                    // 30-second command timeout.
                    command.CommandTimeout = 600;
                    // Both values go in as parameters; the ALTER statements can't take a parameter
                    // for a database name, so they build it with QUOTENAME.
                    command.Parameters.AddWithValue("@databaseName", databaseName);
                    command.Parameters.AddWithValue("@backupPath", backupPath);
                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }

                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشلت استعادة البيانات:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnRestore.IsEnabled = true;
                txtStatus.Text = "";
            }
        }
    }
}
