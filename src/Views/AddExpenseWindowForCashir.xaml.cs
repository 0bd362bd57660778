/*
 * Dialog that collects a cash withdrawal amount and reason without touching the database. After a
 * successful close the caller reads Amount and Reason. These are set only after both checks pass,
 * and a true DialogResult marks that they are valid. Enter moves from the amount box to the reason
 * box, and Enter in the reason box saves.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public partial class AddExpenseWindowForCashir : Window
    {
        // خصائص لحمل القيم للخارج
        public decimal Amount { get; private set; }
        /// <summary>
        /// Stays null and Amount stays 0 when the dialog is cancelled, so callers should check
        /// DialogResult first.
        /// </summary>
        public string Reason { get; private set; }

        public AddExpenseWindowForCashir()
        {
            InitializeComponent();
            // Focus starts on the amount box so typing can begin at once.
            txtAmount.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 1. التحقق من المبلغ
            if (!decimal.TryParse(txtAmount.Text, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("الرجاء إدخال مبلغ صحيح أكبر من صفر.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtAmount.SelectAll();
                txtAmount.Focus();
                return;
            }

            // 2. التحقق من السبب
            if (string.IsNullOrWhiteSpace(txtReason.Text))
            {
                MessageBox.Show("الرجاء كتابة سبب السحب (البيان).", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtReason.Focus();
                return;
            }

            // 3. حفظ القيم في الخصائص العامة
            Amount = amount;
            // The text is stored as typed. Whitespace-only input was already rejected above, but
            // surrounding spaces are kept.
            Reason = txtReason.Text;

            // 4. إغلاق بنجاح
            this.DialogResult = true;
            // Closing with true is the only path that leaves Amount and Reason filled.
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The properties are left at their defaults of 0 and null.
            this.DialogResult = false;
            this.Close();
        }

        // اختصار لوحة المفاتيح: Enter من الخانة الأولى إلى الثانية ثم الحفظ
        private void TxtAmount_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                txtReason.Focus();
            }
        }

        private void TxtReason_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Reuses the save handler, so the same validation and focus behaviour apply.
                BtnSave_Click(sender, e);
            }
        }

        // منع إدخال حروف في خانة المبلغ
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only blocks typed characters other than digits and the period. Repeated periods are
            // caught later by TryParse in the save handler.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9.]+"); // يسمح بالأرقام والنقطة العشرية فقط
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
