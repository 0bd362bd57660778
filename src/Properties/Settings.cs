using System.Configuration;

namespace Jaltatec.Properties
{
    /// <summary>
    /// إعدادات البرنامج: القيم الافتراضية هنا، ويمكن تغييرها في Jaltatec.dll.config دون إعادة البناء.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        [DefaultSettingValue(@"Server=.\SQLEXPRESS;Database=JaltaTec;Trusted_Connection=True;TrustServerCertificate=True;")]
        public string ConnectionString => (string)this[nameof(ConnectionString)];

        // الطابعة المختارة من شاشة الإعدادات (لكل مستخدم)
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DefaultPrinter
        {
            get => (string)this[nameof(DefaultPrinter)];
            set => this[nameof(DefaultPrinter)] = value;
        }
    }
}
