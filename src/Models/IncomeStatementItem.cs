/*
 * Result shapes for an income statement, grouping account amounts as revenues, cost of goods sold
 * and operating expenses, with totals, gross profit and net income set by the producer.
 */
using System.Collections.Generic;

namespace Jaltatec.Models
{
    public class IncomeStatementItem
    {
        public string AccountName { get; set; }
        public decimal Amount { get; set; }
    }

    public class IncomeStatementResult
    {
        public List<IncomeStatementItem> Revenues { get; set; } = new List<IncomeStatementItem>();
        public List<IncomeStatementItem> CostOfGoodsSold { get; set; } = new List<IncomeStatementItem>();
        public List<IncomeStatementItem> OperatingExpenses { get; set; } = new List<IncomeStatementItem>();

        public decimal TotalRevenues { get; set; }
        public decimal TotalCOGS { get; set; }
        /// <summary>
        /// GrossProfit and NetIncome are plain settable values that nothing here derives from the
        /// totals, so they agree only if the producer keeps them consistent.
        /// </summary>
        public decimal GrossProfit { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal NetIncome { get; set; }
        public string NetIncomeLabel { get; set; }
    }
}
