/*
 * A stock-depletion forecast row for one product: current stock, average daily sales, whole days
 * until it runs out, and a status and recommendation text. Lists of it travel to the cloud inside
 * SyncAIReports.
 */
namespace Jaltatec.Models
{
    /// <summary>
    /// توقع نفاد مخزون صنف واحد.
    /// </summary>
    public class InventoryPredictionModel
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public decimal CurrentStock { get; set; }
        public decimal AvgDailySales { get; set; }
        public int DaysToRunOut { get; set; }
        public string Status { get; set; }
        public string Recommendation { get; set; }
    }
}
