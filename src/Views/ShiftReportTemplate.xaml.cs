/*
 * Fills a printable shift report from totals the caller has already computed, adding only the
 * company name from the first settings row and the cash difference. Amounts are shown with two
 * decimals in the current culture, and both the print time and the shift end time are taken from
 * the current clock.
 */
using System.Windows.Controls;
using Jaltatec.Models;
using System.Collections.Generic;
using System.Linq;

namespace Jaltatec.Views
{
    public partial class ShiftReportTemplate : UserControl
    {
        public ShiftReportTemplate()
        {
            InitializeComponent();
        }

        public void SetData(WorkShift shift, string cashierName, decimal expectedCash, decimal actualCash, 
            decimal totalWithdrawals, decimal creditSales, decimal totalReturns, 
            List<SoldItemReportItem> soldItems, List<WithdrawalReportItem> withdrawals, string foreignCurrenciesText)
        {
            // A separate context is opened only to read the company name; with no settings row the
            // text is set to null.
            using var db = new OperaPosDbContext();
            txtShopName.Text = db.AppSettings.FirstOrDefault()?.CompanyName;
            txtDate.Text = "تاريخ الطباعة: " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm tt");
            txtCashier.Text = "الكاشير: " + cashierName;
            txtStartTime.Text = "بداية الوردية: " + shift.StartTime.ToString("yyyy-MM-dd hh:mm tt");
            txtEndTime.Text = "نهاية الوردية: " + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm tt");

            txtStartCash.Text = shift.StartingCash.ToString("N2");
            txtCashSales.Text = shift.TotalCashSales.ToString("N2");
            txtCardSales.Text = shift.TotalCardSales.ToString("N2");
            txtCreditSales.Text = creditSales.ToString("N2");
            txtTotalReturns.Text = totalReturns.ToString("N2");
            txtTotalWithdrawals.Text = totalWithdrawals.ToString("N2");
            txtForeignCurrencies.Text = string.IsNullOrEmpty(foreignCurrenciesText) ? "-" : foreignCurrenciesText;

            txtExpectedCash.Text = expectedCash.ToString("N2");
            txtActualCash.Text = actualCash.ToString("N2");
            // Counted minus expected, so a shortfall is negative; e.g. expected 500 and actual 480
            // show -20.00.
            decimal diff = actualCash - expectedCash;
            txtDifference.Text = diff.ToString("N2");

            icSoldItems.ItemsSource = soldItems;
            // The caller's list is changed in place: an empty list gets a placeholder row with
            // amount 0 so the section shows a message, and the list must not be null.
            if (withdrawals.Count == 0)
            {
                withdrawals.Add(new WithdrawalReportItem { Description = "لا يوجد مسحوبات", Amount = 0 });
            }
            icWithdrawals.ItemsSource = withdrawals;
        }
    }
}
