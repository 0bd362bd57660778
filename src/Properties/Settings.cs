/*
 * Typed settings built on ApplicationSettingsBase. The application-scoped values, the database
 * connection string and several server addresses, are read-only and fall back to their attribute
 * defaults. The default printer is user-scoped and writable. OperaPosDbContext and
 * CloudRestoreWindow read the connection string through the single Default instance.
 */
using System.Configuration;

namespace Jaltatec.Properties
{
    /// <summary>
    /// إعدادات البرنامج: القيم الافتراضية هنا، ويمكن تغييرها في Jaltatec.dll.config دون إعادة البناء.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from different threads is serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The default targets a local SQLEXPRESS instance with Windows authentication and accepts
        /// the server certificate without validation.
        /// </summary>
        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        [DefaultSettingValue(@"Server=.\SQLEXPRESS;Database=JaltaTec;Trusted_Connection=True;TrustServerCertificate=True;")]
        public string ConnectionString => (string)this[nameof(ConnectionString)];

        // عناوين الخوادم السحابية
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://sync.example")]
        public string SyncServerUrl => (string)this[nameof(SyncServerUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://licensing.example")]
        public string LicensingServerUrl => (string)this[nameof(LicensingServerUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://branch-cloud.example")]
        public string BranchCloudUrl => (string)this[nameof(BranchCloudUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://pos-cloud.example")]
        public string PosCloudUrl => (string)this[nameof(PosCloudUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Please update ulr Version on UpdateManager.cs")]
        public string UpdateVersionFileUrl => (string)this[nameof(UpdateVersionFileUrl)];

        // الطابعة المختارة من شاشة الإعدادات (لكل مستخدم)
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DefaultPrinter
        {
            // Assigning only changes the in-memory value; it is written to the user's config once
            // Save() is called on Default.
            get => (string)this[nameof(DefaultPrinter)];
            set => this[nameof(DefaultPrinter)] = value;
        }
    }
}
