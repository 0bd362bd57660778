/*
 * Plain data holders for account summaries: one per shift, one per day, and a list of transactions
 * grouped under a date heading. Each class has only settable properties except one computed cash
 * figure, so callers fill them and bind them for display. AccountsView is declared here as a
 * partial with no members of its own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public partial class AccountsView : UserControl
    {
    }

    /// <summary>
    /// One shift's cash-drawer figures. ShiftDate and TimeRange are already formatted strings, not
    /// dates.
    /// </summary>
    public class ShiftSummaryModel
    {
        public int ShiftId { get; set; }
        public string EmployeeName { get; set; }
        public string ShiftDate { get; set; }
        public string TimeRange { get; set; }
        public decimal StartingCash { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal Withdrawals { get; set; }
        /// <summary>
        /// Recomputed on every read from the three settable amounts, so it never goes stale.
        /// CardSales is not part of it: 100 + 250 − 30 = 320.
        /// </summary>
        public decimal ExpectedClosingCash => StartingCash + CashSales - Withdrawals;
        public string Status { get; set; }
        public string ForeignCurrenciesInfo { get; set; }

    }

    /// <summary>
    /// Totals for one calendar day, including the cash left in the box and who closed it.
    /// </summary>
    public class DailySummaryModel
    {
        public DateTime Date { get; set; }
        public decimal TotalSales { get; set; }
        public decimal CashSalesAmount { get; set; }
        public decimal CreditSalesAmount { get; set; }
        public decimal ReceivedVouchersAmount { get; set; }
        public decimal TotalProfit { get; set; }
        public decimal WithdrawalAmount { get; set; }
        public string WithdrawalNotes { get; set; }
        public decimal CashInBox { get; set; }
        public string ClosedBy { get; set; }
        public string ForeignCurrenciesInfo { get; set; }
    }

    /// <summary>
    /// HeaderTitle is a display label held separately from Date, so the heading text is whatever
    /// the caller sets.
    /// </summary>
    public class DateGroupedTransactions
    {
        public string HeaderTitle { get; set; }
        public DateTime Date { get; set; }
        public List<SimpleTransaction> Transactions { get; set; }
    }
}
