/*
 * Result shapes for a balance sheet, with named account amounts split into assets and liabilities
 * plus equity, and totals that the producer fills in.
 */
using System.Collections.Generic;

namespace Jaltatec.Models
{
    public class BalanceSheetItem
    {
        public string AccountName { get; set; }
        public decimal Amount { get; set; }
    }

    public class BalanceSheetResult
    {
        public List<BalanceSheetItem> Assets { get; set; } = new List<BalanceSheetItem>();
        public List<BalanceSheetItem> LiabilitiesAndEquity { get; set; } = new List<BalanceSheetItem>();

        public decimal TotalAssets { get; set; }
        public decimal TotalLiabilitiesAndEquity { get; set; }
        /// <summary>
        /// Compares the two stored totals exactly and never sums the lists, so both totals must be
        /// set first.
        /// </summary>
        public bool IsBalanced => TotalAssets == TotalLiabilitiesAndEquity;
    }
}
