/*
 * Printable voucher control that fills its text blocks with company settings when it is built and
 * with voucher details through SetData. The constructor builds the XAML tree and then reads the
 * first AppSettings row. If there is no row or the read throws, the header keeps its XAML text.
 * SetData formats the fields and shows the payment-details panel only for non-cash methods, with
 * the due-date line only for checks.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public partial class VoucherPrintTemplate : UserControl
    {
        public VoucherPrintTemplate()
        {
            InitializeComponent();
            LoadCompanyInfo();
        }

        private void LoadCompanyInfo()
        {
            try
            {
                using var db = new Jaltatec.Models.OperaPosDbContext();
                var settings = db.AppSettings.FirstOrDefault();
                if (settings != null)
                {
                    // An empty or null company name falls back to a fixed label, but the address
                    // takes an empty string as it is.
                    txtCompanyName.Text = !string.IsNullOrEmpty(settings.CompanyName) ? settings.CompanyName : "Nano AI POS";
                    txtCompanyAddress.Text = settings.CompanyAddress ?? "";
                    txtCompanyPhone.Text = !string.IsNullOrEmpty(settings.CompanyPhone) ? $"هاتف: {settings.CompanyPhone}" : "";
                }
            }
            catch { }
        }

        public void SetData(int voucherId, DateTime date, string customerName, decimal amount, string notes, string cashierName, string paymentMethod = "Cash", string? bank = null, string? checkNum = null, DateTime? dueDate = null)
        {
            txtVoucherId.Text = $"#{voucherId}";
            // "hh" with "tt" gives a 12-hour clock, so 14:30 prints as "02:30" followed by the
            // culture's PM designator.
            txtDate.Text = date.ToString("yyyy-MM-dd hh:mm tt");
            txtCustomerName.Text = customerName;
            txtAmount.Text = $"{App.CurrencySymbol} {amount:N2}";
            txtNotes.Text = string.IsNullOrEmpty(notes) ? "دفعة نقدية" : notes;
            txtCashier.Text = cashierName;

            if (paymentMethod != "Cash")
            {
                panelPaymentDetails.Visibility = System.Windows.Visibility.Visible;
                // Every method other than "Cash" or "Bank" is shown as a deferred check, and a
                // null bank or reference still prints its label with nothing after it.
                txtPaymentMethodPrint.Text = paymentMethod == "Bank" ? "حوالة بنكية" : "شيك آجل";
                txtBankPrint.Text = $"البنك: {bank}";
                txtCheckNumPrint.Text = $"المرجع: {checkNum}";
                
                if (paymentMethod == "Check" && dueDate.HasValue)
                {
                    txtDueDatePrint.Visibility = System.Windows.Visibility.Visible;
                    txtDueDatePrint.Text = $"الاستحقاق: {dueDate.Value:yyyy-MM-dd}";
                }
                else
                {
                    txtDueDatePrint.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                panelPaymentDetails.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
