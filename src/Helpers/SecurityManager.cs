/*
 * Writes audit-log rows to the database and hashes and checks passwords with PBKDF2-SHA256.
 * LogActivity opens its own context for each call, saves one AuditLog and swallows any failure.
 * HashPassword builds the prefixed string that VerifyPassword later splits and recomputes.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Windows;
using Jaltatec.Models;
namespace Jaltatec.Helpers
{
    // هذا هو الكلاس الخاص بنظام الرقابة والحماية
    public static class SecurityManager
    {
        public static void LogActivity(string actionType, string description, decimal value = 0)
        {
            try
            {
                // نستخدم معرف المستخدم الحالي، ولو مش موجود نحطه 1 للنظام
                int userId = App.CurrentUser != null ? App.CurrentUser.UserId : 1;

                // A fresh context is created and disposed for each entry, so the log save does not
                // depend on any context the caller holds.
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

        // كلمات المرور تُحفظ بصيغة PBKDF2$التكرارات$الملح$التجزئة
        private const string PasswordHashPrefix = "PBKDF2$";

        public static string HashPassword(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // The 16-byte random salt and 100000 iterations yield a 32-byte key, which encodes to
            // a 24-character and a 44-character Base64 segment.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
            return $"{PasswordHashPrefix}100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        public static bool IsPasswordHash(string stored) => stored != null && stored.StartsWith(PasswordHashPrefix);

        // القيم القديمة المحفوظة كنص صريح تُقارن كما هي حتى تُعاد تجزئتها عند الدخول
        public static bool VerifyPassword(string password, string stored)
        {
            if (!IsPasswordHash(stored)) return stored == password;

            // Base64 never contains '$', so the split gives exactly four parts: prefix, iteration
            // count, salt and hash.
            string[] parts = stored.Split('$');
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The iteration count and output length are read from the stored value, so hashes made
            // with other settings still verify.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, int.Parse(parts[1]), HashAlgorithmName.SHA256, expected.Length);
            // The comparison takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
    }
}
