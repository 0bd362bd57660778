/*
 * Shows the chart of accounts as a tree and lets the user add new accounts to it. At startup and
 * after each successful save, every account is read once, sorted by code, bound to the
 * parent-account picker, and turned into nested nodes starting from accounts that have no parent.
 * Saving checks the inputs, rejects a code that already exists, works out the level from the
 * chosen parent, and stores the account with a zero balance. It then clears the form and reloads
 * the tree. Database errors appear in a message box instead of propagating.
 */
using Jaltatec.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views {
    public partial class ChartOfAccountsUserControl : UserControl {
        public ChartOfAccountsUserControl() {
            InitializeComponent();
            // Loading here means the control queries the database as soon as it is constructed.
            LoadAccountsData();
        }

        /// <summary>
        /// Each call opens its own context and replaces both ItemsSources, so the picker and the
        /// tree show the database as it is at that moment.
        /// </summary>
        private void LoadAccountsData() {
            try {
                using (var context = new OperaPosDbContext()) {
                    // جلب كل الحسابات وترتيبها حسب الكود
                    var allAccounts = context.Accounts.OrderBy(a => a.AccountCode).ToList();

                    // تحديث القائمة المنسدلة للحسابات الأب
                    cmbParentAccount.ItemsSource = allAccounts;

                    // بناء الهيكل الشجري (نبدأ بالحسابات الرئيسية فقط)
                    var rootAccounts = allAccounts.Where(a => a.ParentAccountId == null)
                        .Select(a => CreateNode(a, allAccounts)).ToList();
                    tvAccounts.ItemsSource = rootAccounts;
                }
            } catch (Exception ex) {
                MessageBox.Show("خطأ في جلب الحسابات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the subtree recursively, scanning the whole list for children on every call.
        /// Sibling order follows AccountCode. An account whose ParentAccountId matches no loaded
        /// account is never reached from a root, so it does not appear in the tree.
        /// </summary>
        private AccountNode CreateNode(Account account, System.Collections.Generic.List<Account> allAccounts) {
            var node = new AccountNode {
                AccountId = account.AccountId,
                AccountCode = account.AccountCode,
                AccountName = account.AccountName,
                Level = account.Level
            };
            // البحث عن الحسابات الفرعية وإضافتها كأبناء
            var children = allAccounts.Where(a => a.ParentAccountId == account.AccountId).OrderBy(a => a.AccountCode).ToList();
            foreach (var child in children) {
                node.Children.Add(CreateNode(child, allAccounts));
            }
            return node;
        }

        private void BtnSaveAccount_Click(object sender, RoutedEventArgs e) {
            // التحقق من الإدخالات الأساسية
            if (string.IsNullOrWhiteSpace(txtAccountCode.Text) || string.IsNullOrWhiteSpace(txtAccountName.Text)) {
                MessageBox.Show("الرجاء إدخال كود واسم الحساب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cmbAccountType.SelectedItem == null) {
                MessageBox.Show("الرجاء اختيار نوع الحساب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try {
                using (var context = new OperaPosDbContext()) {
                    // Trimming first means the duplicate check and the stored code both use the
                    // same text, so " 101" is rejected when "101" already exists.
                    string newCode = txtAccountCode.Text.Trim();

                    // التحقق من عدم تكرار الكود
                    if (context.Accounts.Any(a => a.AccountCode == newCode)) {
                        MessageBox.Show("كود الحساب هذا مسجل مسبقاً! الرجاء اختيار كود مختلف.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // تحديد النوع والمستوى والحساب الأب
                    string accountType = ((ComboBoxItem)cmbAccountType.SelectedItem).Tag.ToString();
                    // Yields null when no parent is selected, which saves the account as a root at
                    // level 1.
                    int? parentId = cmbParentAccount.SelectedValue as int?;
                    int level = 1;

                    if (parentId != null) {
                        // إذا كان هذا حساباً فرعياً، نجلب الحساب الأب لنعرف مستواه ونضيف 1
                        var parentAcc = context.Accounts.Find(parentId.Value);
                        // For example, a parent at level 2 gives the new account level 3. If Find
                        // returns nothing, the level stays 1 while ParentAccountId is still set.
                        if (parentAcc != null) level = parentAcc.Level + 1;
                    }

                    var newAccount = new Account {
                        AccountCode = newCode,
                        AccountName = txtAccountName.Text.Trim(),
                        AccountType = accountType,
                        ParentAccountId = parentId,
                        Level = level,
                        Balance = 0 // الرصيد الافتتاحي صفر
                    };

                    context.Accounts.Add(newAccount);
                    context.SaveChanges();

                    MessageBox.Show("تم إضافة الحساب بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);

                    // إفراغ الحقول وإعادة التحميل
                    txtAccountCode.Clear(); txtAccountName.Clear();
                    // Clearing the selections means the next entry starts with no type and no
                    // parent chosen.
                    cmbAccountType.SelectedIndex = -1; cmbParentAccount.SelectedIndex = -1;
                    // LoadAccountsData opens its own context, so the reloaded tree includes the
                    // row just saved.
                    LoadAccountsData();
                }
            } catch (Exception ex) {
                MessageBox.Show("حدث خطأ أثناء الحفظ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
