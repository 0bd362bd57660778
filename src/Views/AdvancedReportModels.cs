/*
 * Row types for the advanced reports, two of them with values computed from their other fields.
 */
namespace Jaltatec.Views
{
    // صفوف التقارير المتقدمة، وتُرسل نفسها للسحابة ضمن التقارير الذكية

    public class ProductProfitability
    {
        public string ProductName { get; set; }
        public decimal QtySold { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Computed on each read: revenue 500 and cost 320 give 180, and a loss comes out negative.
        /// </summary>
        public decimal NetProfit => TotalRevenue - TotalCost;
    }

    public class DeadStockItem
    {
        public string ProductName { get; set; }
        public decimal CurrentStock { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Computed on each read: 40 in stock at a unit cost of 2.5 gives 100 of capital tied up.
        /// </summary>
        public decimal FrozenCapital => CurrentStock * UnitCost;
        /// <summary>
        /// Held as text, not as a number of days.
        /// </summary>
        public string DaysSinceLastSale { get; set; }
    }

    public class ExpenseItem
    {
        public string ExpenseName { get; set; }
        public decimal Amount { get; set; }
        public double Percentage { get; set; }
    }

    public class DiagnosisResult
    {
        public string Title { get; set; }
        public string Message { get; set; }
        // لون بصيغة #RRGGBB
        public string Color { get; set; }
        public string Icon { get; set; }
    }
}
