/*
 * Builds a receipt as a WPF control. The constructor fills the company header from the first
 * AppSettings row, with fallback text. SetData then fills the invoice number, date, cashier,
 * totals and one code-built grid row per cart item. Call SetData after construction and before the
 * control is shown or printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models; // للوصول للداتا بيز

namespace Jaltatec.Views
{
    public partial class ReceiptTemplate : UserControl
    {
        public ReceiptTemplate()
        {
            InitializeComponent();
            LoadCompanyInfo(); // تحميل البيانات عند البناء
        }

        // دالة لسحب بيانات الشركة الحقيقية
        private void LoadCompanyInfo()
        {
            // Any failure, such as no database connection, is swallowed, so the header labels keep
            // whatever text the XAML gives them.
            try
            {
                using (var db = new OperaPosDbContext())
                {
                    // Only the first settings row is read, whatever else the table holds.
                    var setting = db.AppSettings.FirstOrDefault();
                    if (setting != null)
                    {
                        // عرض الاسم (أو اسم افتراضي إذا كان فارغاً)
                        txtCompanyName.Text = !string.IsNullOrEmpty(setting.CompanyName) ? setting.CompanyName : "Nano AI POS";

                        // عرض العنوان والهاتف
                        txtCompanyAddress.Text = setting.CompanyAddress ?? "";
                        // The "هاتف: " prefix is added only when a phone number exists, so an
                        // empty label shows nothing.
                        txtCompanyPhone.Text = !string.IsNullOrEmpty(setting.CompanyPhone) ? "هاتف: " + setting.CompanyPhone : "";
                    }
                    else
                    {
                        // قيم افتراضية
                        txtCompanyName.Text = "Nano AI POS";
                        txtCompanyAddress.Text = "";
                        txtCompanyPhone.Text = "";
                    }
                }
            }
            catch
            {
                // في حالة حدوث خطأ في الاتصال، لا توقف البرنامج، فقط اترك القيم الافتراضية من XAML
            }
        }

        public void SetData(int invoiceId, DateTime date, string cashierName, List<CartItem> items, decimal subTotal, decimal discount)
        {
            txtInvoiceId.Text = $"#{invoiceId}";
            // "hh" with "tt" gives 12-hour time, so 14:05 shows as "02:05 PM" under an English
            // culture.
            txtDate.Text = date.ToString("yyyy-MM-dd hh:mm tt");
            txtCashier.Text = "الكاشير: " + cashierName;

            // الحسابات المالية
            txtSubTotal.Text = $"{subTotal:N2}";

            // الخصم
            if (discount > 0)
            {
                GridDiscount.Visibility = Visibility.Visible;
                txtDiscount.Text = $"- {discount:N2}";
            }
            else
            {
                GridDiscount.Visibility = Visibility.Collapsed;
            }

            // For example, subTotal 100 and discount 15 give 85.00. A discount of zero or less
            // hides the discount row, but the subtraction still runs.
            decimal netTotal = subTotal - discount;
            // عرض الإجمالي مع رمز العملة
            txtTotal.Text = $"{App.CurrencySymbol} {netTotal:N2}";

            // تعبئة الأصناف
            ItemsStack.Children.Clear();
            // Clearing the stack first keeps repeated SetData calls from stacking rows. Each item
            // adds two children: its row grid and a 3-unit spacer TextBlock.
            foreach (var item in items)
            {
                Grid row = new Grid();
                // The star column takes the width left over, so long names wrap there while the
                // quantity and total columns size to their content.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock tName = new TextBlock { Text = $"{item.ProductName} ({item.Price:N2})", FontSize = 11, TextWrapping = TextWrapping.Wrap };
                TextBlock tQty = new TextBlock { Text = $"{item.Quantity}", FontSize = 11, Margin = new Thickness(10, 0, 10, 0) };
                TextBlock tTotal = new TextBlock { Text = $"{item.TotalDisplay}", FontSize = 11 };

                Grid.SetColumn(tName, 0); Grid.SetColumn(tQty, 1); Grid.SetColumn(tTotal, 2);
                row.Children.Add(tName); row.Children.Add(tQty); row.Children.Add(tTotal);

                ItemsStack.Children.Add(row);
                ItemsStack.Children.Add(new TextBlock { Height = 3 }); // مسافة
            }
        }
    }
}
