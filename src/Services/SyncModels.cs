/*
 * Data-transfer shapes for cloud sync: a daily sales summary and a bundle of report lists going
 * up, and the catalog reply coming back. SyncAIReports reuses row types from the Views namespace
 * and InventoryPredictionModel, so changing those classes changes what is sent. The catalog
 * classes keep snake_case property names to match the server's JSON fields and carry its yes/no
 * fields as integers.
 */
using System.Collections.Generic;
using Jaltatec.Models;
using Jaltatec.Views;

namespace Jaltatec.Services
{
    // ملخص اليوم المرسل للسحابة
    public class SyncDashboardSummary
    {
        public decimal GrossSales { get; set; }
        public decimal ReturnsVal { get; set; }
        /// <summary>
        /// Stored rather than computed from GrossSales and ReturnsVal here, so whoever fills the
        /// summary must keep the three consistent.
        /// </summary>
        public decimal NetSales { get; set; }
        public int InvoicesCount { get; set; }
        public int ReturnsCount { get; set; }
        public decimal AvgBasket { get; set; }
        public string BestSellerName { get; set; }
        public decimal BestSellerQty { get; set; }
        public decimal NetProfit { get; set; }
        public int LowStockCount { get; set; }
        public string ActiveShiftName { get; set; }
        public string StorySummary { get; set; }
    }

    // التقارير الذكية المرسلة للسحابة
    public class SyncAIReports
    {
        public List<ProductProfitability> Profitability { get; set; }
        public List<DeadStockItem> DeadStock { get; set; }
        public List<ExpenseItem> Expenses { get; set; }
        /// <summary>
        /// Uses SyncDiagnosisResult with a RiskLevel string instead of the view's DiagnosisResult,
        /// whose colour and icon serve only the screen.
        /// </summary>
        public List<SyncDiagnosisResult> DiagnosisList { get; set; }
        public string DiagnosisStatus { get; set; }
        public decimal DiagnosisNetProfit { get; set; }
        public List<FraudAlertModel> FraudAlerts { get; set; }
        public int FraudVoidCount { get; set; }
        public int FraudClearCount { get; set; }
        public int FraudReturnCount { get; set; }
        public List<InventoryPredictionModel> InventoryPredictions { get; set; }
        public int CriticalStockCount { get; set; }
        public int StagnantStockCount { get; set; }
        public int WarningStockCount { get; set; }
    }

    public class SyncDiagnosisResult
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string RiskLevel { get; set; }
    }

    // رد الكتالوج الموحد (أسماء الحقول كما يرسلها الخادم)
    public class SyncCatalogResponse
    {
        /// <summary>
        /// Lower-case names match the JSON field names exactly, so a case-sensitive deserializer
        /// binds them without attributes.
        /// </summary>
        public bool success { get; set; }
        public List<SyncCatalogProduct> products { get; set; }
    }

    public class SyncCatalogProduct
    {
        public int id { get; set; }
        public string barcode { get; set; }
        public string product_name { get; set; }
        public decimal purchase_price { get; set; }
        public decimal sale_price { get; set; }
        /// <summary>
        /// These flags arrive as integers rather than booleans, so code that copies them into
        /// Product's bool fields must convert them.
        /// </summary>
        public int is_service { get; set; }
        public int is_composite { get; set; }
        public int is_variable_weight { get; set; }
        public int has_large_unit { get; set; }
        public decimal? wholesale_price { get; set; }
        public decimal? distributor_price { get; set; }
        public decimal? large_unit_conversion { get; set; }
        public decimal? large_unit_sale_price { get; set; }
        public string base_unit_name { get; set; }
        public string large_unit_name { get; set; }
        public string large_unit_barcode { get; set; }
        public List<SyncCatalogComponent> components { get; set; }
    }

    public class SyncCatalogComponent
    {
        public int child_product_id { get; set; }
        public decimal quantity_needed { get; set; }
    }
}
