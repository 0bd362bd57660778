/*
 * Dialog that records a cash-paid expense as a double-entry journal entry. On open it fills the
 * combo with account codes beginning with "5" at level 3. On save it validates the inputs and
 * looks up the cash account by code "1110". It then inserts a journal header, tagged either to the
 * first open shift as "Withdrawal" or as "EXPENSE" with a random reference. Finally it inserts two
 * balancing lines: the chosen account is debited and the cash account is credited by the same
 * amount.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class AddExpenseWindow : Window
    {
        public AddExpenseWindow()
        {
            InitializeComponent();
            dpDate.SelectedDate = DateTime.Now;
            LoadExpenseAccounts();
        }

        private void LoadExpenseAccounts()
        {
            using (var ctx = new OperaPosDbContext())
            {
                // جلب الحسابات التي تبدأ بـ 5 (مصاريف) ومستوى 3 (حساب فرعي)
                var expenses = ctx.Accounts
                    .Where(a => a.AccountCode.StartsWith("5") && a.Level == 3)
                    .Select(a => new { AccountId = a.AccountId, Name = a.AccountCode + " - " + a.AccountName })
                    .ToList();

                // Items are anonymous objects, so the two paths below must match their property
                // names exactly: "Name" for display, "AccountId" for the value.
                cbAccounts.ItemsSource = expenses;
                cbAccounts.DisplayMemberPath = "Name";
                cbAccounts.SelectedValuePath = "AccountId";

                // When no account matches, nothing is selected, SelectedValue stays null and the
                // save check refuses to continue.
                if (expenses.Count > 0) cbAccounts.SelectedIndex = 0;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and stop at the first failure. Text such as "0", "-5" or "abc"
            // fails the amount check.
            if (cbAccounts.SelectedValue == null) { MessageBox.Show("الرجاء اختيار نوع المصروف.", "تنبيه"); return; }
            if (!decimal.TryParse(txtAmount.Text, out decimal amount) || amount <= 0) { MessageBox.Show("المبلغ غير صحيح.", "خطأ"); return; }
            if (string.IsNullOrWhiteSpace(txtDescription.Text)) { MessageBox.Show("الرجاء كتابة البيان.", "تنبيه"); return; }

            using (var ctx = new OperaPosDbContext())
            {
                // 1. جلب حساب الصندوق (واردات الصندوق - 1110)
                var cashAccount = ctx.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
                if (cashAccount == null)
                {
                    MessageBox.Show("حساب الصندوق (1110) غير موجود!");
                    return;
                }

                // 2. تحديد نوع الحركة (مصروف عام أو سحب من تسوية)
                string refType = "EXPENSE";
                // The upper bound of Random.Next is exclusive, so this gives a value from 1000 to
                // 9998.
                int refId = new Random().Next(1000, 9999); // معرف وهمي

                // التحقق هل توجد وردية مفتوحة؟
                // إذا كان نعم، فربطه بالوردية كسحب (Withdrawal) ليخصم من التسوية
                var shift = ctx.WorkShifts.FirstOrDefault(s => s.Status == "Open");
                // FirstOrDefault takes just one open shift even if several exist. Its ShiftId
                // replaces the random reference, so the entry is tied to that shift.
                if (shift != null)
                {
                    refType = "Withdrawal";
                    refId = shift.ShiftId;
                }


 
                // 3. إنشاء رأس قيد اليومية
                var entry = new JournalEntry
                {
                    EntryDate = dpDate.SelectedDate ?? DateTime.Now,
                    Description = txtDescription.Text,
                    ReferenceType = refType,
                    ReferenceId = refId
                };
                ctx.JournalEntries.Add(entry);
                // Saved before the lines are added so that the key assigned on insert is present
                // in entry.EntryId, which both lines reference.
                ctx.SaveChanges();

                // 4. أطراف القيد: (مدين) الحساب المصروف + (دائن) الصندوق

                // المصروف (مدين)
                ctx.JournalEntryLines.Add(new JournalEntryLine
                {
                    EntryId = entry.EntryId,
                    AccountId = (int)cbAccounts.SelectedValue,
                    Debit = amount,
                    Credit = 0,
                    Description = txtDescription.Text
                });

                // الصندوق (دائن)
                ctx.JournalEntryLines.Add(new JournalEntryLine
                {
                    EntryId = entry.EntryId,
                    AccountId = cashAccount.AccountId, // من جاء المال؟ من الصندوق
                    Debit = 0,
                    Credit = amount,
                    Description = "دفع مصروف: " + txtDescription.Text
                });

                // Debit and credit both equal amount, so the entry balances: an amount of 50 gives
                // 50 debit on the expense account and 50 credit on cash.
                ctx.SaveChanges();
            }

            MessageBox.Show("تم الحفظ بنجاح", "تم");
            // A true result tells the opener that a journal entry was written.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { this.DialogResult = false; this.Close(); }

        private void TxtAmount_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) txtDescription.Focus(); }
        /// <summary>
        /// Pressing Enter in the description runs the full save path, including every validation.
        /// </summary>
        private void TxtDescription_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) BtnSave_Click(sender, e); }
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var regex = new System.Text.RegularExpressions.Regex("[^0-9.]+");
            // Rejects any typed text containing a character other than a digit or a period. Input
            // such as "1.2.3" still gets through here, but it fails TryParse on save.
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
