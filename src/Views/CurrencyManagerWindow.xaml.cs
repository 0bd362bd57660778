/*
 * Lets the user list, add, edit and delete currency rows stored through OperaPosDbContext, and
 * seeds a base currency when the table is empty. Each handler opens its own short-lived context,
 * writes, then reloads the grid with a fresh query. The field _editingCurrencyId switches saving
 * between add mode (0) and edit mode (the chosen row's id). BtnEdit_Click sets it and ResetForm
 * clears it after a successful save. The base currency's code and rate are locked in the form and
 * ignored on save, and it is never deleted.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System;
using System.Linq;
using System.Windows;

namespace Jaltatec.Views
{
    public partial class CurrencyManagerWindow : Window
    {
        /// <summary>
        /// 0 means the next save inserts; a positive id means it updates that row.
        /// </summary>
        private int _editingCurrencyId = 0;

        public CurrencyManagerWindow()
        {
            InitializeComponent();
            LoadCurrencies();
        }

        private void LoadCurrencies()
        {
            using (var context = new OperaPosDbContext())
            {
                // في حال تم فتح الشاشة لأول مرة بدون عملات، أضف العملة المرجعية تلقائياً
                if (!context.Currencies.Any())
                {
                    // The seeded row has rate 1.0 and IsBaseCurrency set, so other rates are read
                    // relative to it.
                    context.Currencies.Add(new Currency { Code = "LOCAL", Name = "عملة محلية (الأساس)", ExchangeRate = 1.0m, IsBaseCurrency = true });
                    context.SaveChanges();
                }

                // The list is materialized before the context is disposed, so grid rows are
                // detached and later writes go through a new context.
                dgCurrencies.ItemsSource = context.Currencies.ToList();
            }
        }

        // معالجة زر التعديل
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The edit button's Tag must hold the Currency row itself; otherwise the click does
            // nothing.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Currency currency)
            {
                _editingCurrencyId = currency.CurrencyId;

                // سحب البيانات وعرضها في الصناديق العلوية
                txtName.Text = currency.Name;
                txtCode.Text = currency.Code;
                // At most four decimals are shown, e.g. 1.5000 appears as 1.5 and 0.12345 as
                // 0.1235, which is the value saved back if left unchanged.
                txtRate.Text = currency.ExchangeRate.ToString("0.####");

                // قفل الرمز وسعر الصرف للعملة الأساسية
                if (currency.IsBaseCurrency)
                {
                    // Disabling only blocks typing; the save path separately skips code and rate
                    // for base rows.
                    txtCode.IsEnabled = false;
                    txtRate.IsEnabled = false;
                }
                else
                {
                    txtCode.IsEnabled = true;
                    txtRate.IsEnabled = true;
                }

                // تعديل شكل الزر ليعكس عملية التحديث
                btnSaveCurrency.Content = "تحديث ✏️";
                btnSaveCurrency.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FFD700");
                btnSaveCurrency.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        // دالة الحفظ تدعم الإضافة والتعديل معاً
        private void BtnSaveCurrency_Click(object sender, RoutedEventArgs e)
        {
            // All three checks run before any database access; the rate is parsed with the current
            // culture.
            if (string.IsNullOrWhiteSpace(txtName.Text) || string.IsNullOrWhiteSpace(txtCode.Text) || !decimal.TryParse(txtRate.Text, out decimal rate))
            {
                MessageBox.Show("الرجاء إدخال بيانات صحيحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using (var context = new OperaPosDbContext())
            {
                // Trimming and upper-casing make "usd " and "USD" collide in the duplicate checks
                // below.
                string inputCode = txtCode.Text.Trim().ToUpper();

                if (_editingCurrencyId > 0) // وضعية التعديل المباشر
                {
                    // If the row was deleted meanwhile, Find returns null, nothing is written, and
                    // the form still resets.
                    var existing = context.Currencies.Find(_editingCurrencyId);
                    if (existing != null)
                    {
                        // التأكد من عدم تعارض الرمز مع عملة أخرى غير العملة التي يتم تعديلها حالياً
                        var conflict = context.Currencies.FirstOrDefault(c => c.Code == inputCode && c.CurrencyId != _editingCurrencyId);
                        if (conflict != null)
                        {
                            MessageBox.Show("هذا الرمز مستخدم لعملة أخرى بالفعل.", "تنبيه");
                            return;
                        }

                        existing.Name = txtName.Text;
                        // A base row keeps its stored code and rate whatever the text boxes hold.
                        if (!existing.IsBaseCurrency)
                        {
                            existing.Code = inputCode;
                            existing.ExchangeRate = rate;
                        }
                        context.Currencies.Update(existing);
                    }
                }
                else // وضعية الإضافة لعملة جديدة
                {
                    if (context.Currencies.FirstOrDefault(c => c.Code == inputCode) != null)
                    {
                        MessageBox.Show("هذا الرمز مسجل مسبقاً، الرجاء استخدام زر التعديل للعملة الموجودة.", "تنبيه");
                        return;
                    }

                    context.Currencies.Add(new Currency { Name = txtName.Text, Code = inputCode, ExchangeRate = rate });
                }

                context.SaveChanges();
            }
            // Reached only after a save; validation or conflict returns above keep the form and
            // edit mode as they were.
            ResetForm();
            LoadCurrencies();
        }

        private void ResetForm()
        {
            _editingCurrencyId = 0;
            txtName.Clear();
            txtCode.Clear();
            txtRate.Clear();
            txtCode.IsEnabled = true;
            txtRate.IsEnabled = true;

            btnSaveCurrency.Content = "حفظ ➕";
            btnSaveCurrency.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#00C851");
            btnSaveCurrency.Foreground = System.Windows.Media.Brushes.White;
        }

        // معالجة زر الحذف
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the edit button, this Tag must hold the int id; any other value makes the
            // cast throw.
            int id = (int)(sender as System.Windows.Controls.Button).Tag;

            using (var context = new OperaPosDbContext())
            {
                var currency = context.Currencies.Find(id);
                // Missing rows and the base currency are skipped without any message.
                if (currency != null && !currency.IsBaseCurrency)
                {
                    context.Currencies.Remove(currency);
                    context.SaveChanges();
                    LoadCurrencies();
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
