/*
 * Fills a printable A4 document with one invoice's data from the database and shapes it as a
 * quotation, delivery note or tax invoice. LoadDocumentData opens its own context, reads the first
 * settings row for the company header, then loads the invoice with its customer, user, and detail
 * lines with their products. The docType string picks the title and notes; for a delivery note it
 * also hides the price and total columns and the totals panel. Each detail line becomes an
 * A4ItemModel that carries its own price visibility for the grid, and any exception is caught and
 * shown in a message box.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    // نموذج مساعد لعرض الأصناف في الشبكة
    public class A4ItemModel
    {
        /// <summary>
        /// A 1-based row number given in detail order by LoadDocumentData, not a database key.
        /// </summary>
        public int Index { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Holds text that is already formatted with "0.##", so 3 shows as "3", 2.5 as "2.5" and
        /// 1.256 as "1.26".
        /// </summary>
        public string Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }

        // التحكم في ظهور الأسعار (لأمر التسليم نخفيها)
        public Visibility PriceVisibility { get; set; }
    }

    public partial class A4DocumentTemplate : UserControl
    {
        public A4DocumentTemplate()
        {
            InitializeComponent();
        }

        // الدالة الرئيسية لتعبئة الوثيقة بالبيانات
        public void LoadDocumentData(int invoiceId, string docType)
        {
            try
            {
                using (var db = new Models.OperaPosDbContext())
                {
                    // 1. جلب بيانات الشركة من الإعدادات
                    var setting = db.AppSettings.FirstOrDefault();
                    // With no settings row, the company fields keep whatever text they already
                    // had.
                    if (setting != null)
                    {
                        txtCompanyName.Text = setting.CompanyName ?? "اسم الشركة";
                        txtCompanyAddress.Text = setting.CompanyAddress ?? "";
                        txtCompanyPhone.Text = !string.IsNullOrEmpty(setting.CompanyPhone) ? "هاتف: " + setting.CompanyPhone : "";
                        txtCompanyTax.Text = !string.IsNullOrEmpty(setting.CompanyTaxNumber) ? setting.CompanyTaxNumber : "غير مسجل";
                    }

                    // 2. جلب بيانات الفاتورة والأصناف
                    var invoice = db.InvoiceHeaders
                        .Include(i => i.Customer)
                        .Include(i => i.User)
                        .Include(i => i.InvoiceDetails).ThenInclude(d => d.Product)
                        .FirstOrDefault(i => i.InvoiceId == invoiceId);

                    // An unknown id returns quietly and leaves the title, customer and item
                    // controls as they were.
                    if (invoice == null) return;

                    // 3. تعديل العنوان والملاحظات حسب نوع الوثيقة
                    bool isDeliveryNote = false;

                    // The match is exact and case-sensitive, so any other value, including null,
                    // falls through to the tax invoice branch.
                    if (docType == "Quotation")
                    {
                        txtDocumentTitle.Text = "عرض سعر (Quotation)";
                        txtNotes.Text = "ملاحظات: عرض السعر هذا صالح لمدة 14 يوماً من تاريخه.";
                    }
                    else if (docType == "DeliveryNote")
                    {
                        txtDocumentTitle.Text = "أمر تسليم مستودع (Delivery Note)";
                        txtNotes.Text = "ملاحظات: يرجى التحقق من الكميات قبل التوقيع بالاستلام.";
                        isDeliveryNote = true; // تفعيل وضع إخفاء الأسعار
                    }
                    else // Sale_Invoice
                    {
                        txtDocumentTitle.Text = "فاتورة ضريبية (Tax Invoice)";
                        txtNotes.Text = "ملاحظات: البضاعة المباعة لا ترد ولا تستبدل بعد 3 أيام.";
                    }

                    // 4. تعبئة بيانات العميل
                    if (invoice.Customer != null)
                    {
                        txtCustomerName.Text = invoice.Customer.CustomerName;
                        txtCustomerPhone.Text = "الهاتف: " + (invoice.Customer.Phone ?? "-");
                        txtCustomerAddress.Text = "العنوان: " + (invoice.Customer.Address ?? "-");
                        txtCustomerTax.Text = !string.IsNullOrEmpty(invoice.Customer.TaxNumber) ? invoice.Customer.TaxNumber : "غير مسجل";
                    }
                    else
                    {
                        // A null customer is shown as a cash customer, and the other customer
                        // fields are cleared so values from an earlier load do not linger.
                        txtCustomerName.Text = "عميل نقدي (كاش)";
                        txtCustomerPhone.Text = "";
                        txtCustomerAddress.Text = "";
                        txtCustomerTax.Text = "";
                    }

                    // 5. تفاصيل الفاتورة
                    txtDocNumber.Text = $"#{invoice.InvoiceId:D6}";
                    // A null date leaves the text null; the format uses a 12-hour clock with an
                    // AM/PM marker.
                    txtDocDate.Text = invoice.InvoiceDate?.ToString("yyyy/MM/dd hh:mm tt");
                    txtUser.Text = invoice.User?.Username ?? "Admin";

                    // 6. تجهيز الأصناف للعرض (Mapping)
                    var itemsList = new List<A4ItemModel>();
                    int counter = 1;

                    // Rows follow the order in which the detail collection comes back, and the
                    // counter numbers them 1, 2, 3 and so on.
                    foreach (var item in invoice.InvoiceDetails)
                    {
                        itemsList.Add(new A4ItemModel
                        {
                            Index = counter++,
                            ItemName = item.Product.ProductName,
                            Quantity = item.Quantity.ToString("0.##"),
                            UnitPrice = item.UnitTestPrice,
                            TotalPrice = item.TotalPrice.Value,
                            // إذا كان أمر تسليم، تختفي الأسعار
                            PriceVisibility = isDeliveryNote ? Visibility.Collapsed : Visibility.Visible
                        });
                    }

                    // A new list replaces all grid rows. It is a plain List, so later changes to
                    // it would not refresh the grid.
                    ItemsGrid.ItemsSource = itemsList;

                    // 7. التحكم في ظهور ملخص الأسعار (الإجماليات)
                    if (isDeliveryNote)
                    {
                        // The header columns are set to zero width to match the per-row price
                        // cells, which each A4ItemModel already collapses.
                        panelTotals.Visibility = Visibility.Collapsed; // إخفاء الإجماليات
                        colPriceHeader.Width = new GridLength(0); // عمود السعر
                        colTotalHeader.Width = new GridLength(0); // عمود الإجمالي
                        txtPriceHeader.Visibility = Visibility.Collapsed; // عنوان السعر
                        txtTotalHeader.Visibility = Visibility.Collapsed; // عنوان الإجمالي
                    }
                    else
                    {
                        // عرض الملخص المالي
                        txtSubTotal.Text = $"{invoice.TotalAmount:N2}";

                        // The discount row appears only when the amount is positive; zero or a
                        // negative value hides it.
                        if (invoice.DiscountAmount > 0)
                        {
                            gridDiscount.Visibility = Visibility.Visible;
                            txtDiscount.Text = $"- {invoice.DiscountAmount:N2}";
                        }
                        else
                        {
                            gridDiscount.Visibility = Visibility.Collapsed;
                        }

                        // The net figure is the stored NetAmount with the app's currency symbol in
                        // front; it is not recomputed from the subtotal and discount shown above.
                        txtNetTotal.Text = $"{App.CurrencySymbol} {invoice.NetAmount:N2}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and controls filled before the failure keep
                // their new values.
                MessageBox.Show("خطأ في تشكيل الوثيقة: " + ex.Message);
            }
        }
    }
}
