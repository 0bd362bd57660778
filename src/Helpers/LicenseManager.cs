/*
 * Turns a machine id and an expiry date into an AES-encrypted Base64 license string, and checks
 * such strings against the current machine. GenerateLicenseKey passes "id|yyyy-MM-dd" through
 * Encrypt. ValidateLicense and ValidateCloudLicense run Decrypt, split on '|' and compare the
 * parts, returning false instead of throwing on any failure. Both directions use the same key and
 * IV fields, so changing either makes strings issued earlier fail validation.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Helpers
{
    public static class LicenseManager
    {
        // مفاتيح التشفير (يجب أن تكون 32 حرفاً للتشفير القوي)
        private static readonly string SecretKey = "PLACEHOLDER_SECRET_KEY_32_CHARS!";
        private static readonly string IV = "PLACEHOLDER_IV16"; // يجب أن يكون 16 حرفاً

        // 1. توليد مفتاح الترخيص (لطرفك كمطور)
        public static string GenerateLicenseKey(string machineId, DateTime expirationDate)
        {
            // تنسيق البيانات: "المعرف|التاريخ"
            string rawData = $"{machineId}|{expirationDate:yyyy-MM-dd}";
            return Encrypt(rawData);
        }

        // 2. التحقق من مفتاح الترخيص (للبرنامج عند التشغيل)
        public static bool ValidateLicense(string licenseKey, string currentMachineId, out DateTime expirationDate, out bool isWholesale)
        {
            // The out values are set first so that every return path has them. After a successful
            // TryParse, the parsed date stays in expirationDate even when a later check returns
            // false.
            expirationDate = DateTime.MinValue;
            isWholesale = false;
            try
            {
                string decrypted = Decrypt(licenseKey);
                var parts = decrypted.Split('|');
                // A machine id containing '|' shifts the fields. A CLOUD-form key fails at the
                // date parse, because its parts[1] is "CLOUD".
                if (parts.Length < 2 || parts.Length > 3) return false;

                // الجزء 0: المعرف | الجزء 1: التاريخ | الجزء 2: النوع (اختياري)
                string machineId = parts[0];
                if (!DateTime.TryParse(parts[1], out expirationDate))
                    return false;

                // 1. التحقق من أن المعرف مطابق
                if (machineId != currentMachineId)
                    return false;

                // 2. التحقق من أن الترخيص لم ينتهِ بعد
                if (DateTime.Now.Date > expirationDate.Date)
                    return false;

                // The expiry check compares calendar days, so a key is still accepted on its
                // expiry date. A third part other than "W" passes but leaves isWholesale false.
                if (parts.Length == 3 && parts[2] == "W")
                    isWholesale = true;

                return true;
            }
            catch
            {
                return false;
            }
        }

        // --- دوال التشفير ---
        private static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                // Substring throws if the field is shorter than 32 characters. The 32 characters
                // must also encode in UTF-8 to a valid AES key size, which ASCII text does at 32
                // bytes.
                aes.Key = Encoding.UTF8.GetBytes(SecretKey.Substring(0, 32));
                aes.IV = Encoding.UTF8.GetBytes(IV.Substring(0, 16));

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                        }
                    }
                    // ToArray runs only after the writer and the CryptoStream are disposed, which
                    // flushes the final padded block into ms. Reading earlier would cut off the
                    // tail.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Bad Base64 raises FormatException, and a wrong key or damaged data usually fails on
        /// padding. The validators turn both into false.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(SecretKey.Substring(0, 32));
                aes.IV = Encoding.UTF8.GetBytes(IV.Substring(0, 16));

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }
        public static bool ValidateCloudLicense(string licenseKey, string currentMachineId, out DateTime expirationDate)
        {
            expirationDate = DateTime.MinValue;
            try
            {
                string decrypted = Decrypt(licenseKey);
                var parts = decrypted.Split('|');
                // A cloud key must be exactly "id|CLOUD|date". A two-part key fails the count, and
                // a wholesale "id|date|W" key fails on parts[1].
                if (parts.Length != 3 || parts[1] != "CLOUD") return false;

                string machineId = parts[0];

                if (!DateTime.TryParse(parts[2], out expirationDate))
                    return false;

                if (machineId != currentMachineId) return false;
                if (DateTime.Now.Date > expirationDate.Date) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
