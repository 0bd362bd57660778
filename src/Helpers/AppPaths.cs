namespace Jaltatec.Helpers
{
    /// <summary>
    /// مسارات ملفات الترخيص والربط السحابي داخل مجلد البرنامج في AppData.
    /// </summary>
    public static class AppPaths
    {
        // %AppData%\JaltaTec_POS\license.key (شاشة الإعدادات تقرأ نفس الملف)
        public static string GetLicensePath() => PathHelper.GetFilePath("license.key");

        public static string GetCloudKeyPath() => PathHelper.GetFilePath("cloud.key");
    }
}
