/*
 * Settings record for the store: company details, currency symbol, logo, printer and scale port,
 * followed by plan and licensing flags and B2B tax details. Every property has a default, so a new
 * instance starts on the basic plan with IsFirstRun true, client and branch active, and cloud
 * backup, centralized catalog, scale, central warehouse and wholesale all off.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jaltatec.Models
{
    public class AppSetting
    {
        [Key]
        public int SettingId { get; set; }
        public string CompanyName { get; set; } = "متجري";
        public string CompanyAddress { get; set; } = "";
        public string CompanyPhone { get; set; } = "";
        public string CurrencySymbol { get; set; } = "$";
        public string LogoPath { get; set; } = "";
        public string PrinterName { get; set; } = "";
        public bool IsFirstRun { get; set; } = true;
        public string ScaleComPort { get; set; } = "";

        // SaaS & Licensing Fields
        public string PlanType { get; set; } = "basic";
        public bool IsClientActive { get; set; } = true;
        public bool IsBranchActive { get; set; } = true;
        public bool IsCloudBackupEnabled { get; set; } = false;
        /// <summary>
        /// Starts null alongside IsCloudBackupEnabled false, so a fresh record has no backup
        /// period.
        /// </summary>
        public DateTime? CloudBackupExpiryDate { get; set; } = null;
        public bool IsCentralizedCatalog { get; set; } = false;
        public bool IsScaleEnabled { get; set; } = false;
        public bool HasCentralWarehouse { get; set; } = false;
        /// <summary>
        /// Null leaves the limit unset, which stays distinct from zero; nothing in this class
        /// enforces it.
        /// </summary>
        public int? MaxProducts { get; set; } = null;

        // B2B / Wholesale & VAT Fields
        public bool IsWholesale { get; set; } = false;
        public string? CompanyTaxNumber { get; set; } = null;
    }
}
