using System;
using System.Management;
using System.Windows;
using Jaltatec.Models;
namespace Jaltatec.Helpers
{
    // هذا هو الكلاس الخاص بنظام الرقابة والحماية المرحلة الأولى
    public static class SecurityManager
    {
        public static void LogActivity(string actionType, string description, decimal value = 0)
        {
            try
            {
                // نستخدم معرف المستخدم الحالي، ولو مش موجود نحطه 1 للنظام
                int userId = App.CurrentUser != null ? App.CurrentUser.UserId : 1;

                using (var context = new OperaPosDbContext())
                {
                    var log = new AuditLog
                    {
                        UserId = userId,
                        ActionType = actionType,
                        Description = description,
                        Value = value,
                        Timestamp = DateTime.Now
                    };

                    context.AuditLogs.Add(log);
                    context.SaveChanges();
                }

            }
            catch (Exception)
            {
                // ما نعطلش البرنامج لو فشل الحفظ في اللوج
            }
        }
    }
}
