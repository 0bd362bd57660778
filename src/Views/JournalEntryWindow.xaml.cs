/*
 * Lets the user create or edit a manual double-entry journal entry. Rows are JournalLineViewModel
 * items in an ObservableCollection bound to the grid, and totals are recomputed after cell edits
 * and row removals. The dropdowns offer only leaf accounts and active cost centers; they are
 * exposed as properties, with the window set as its own DataContext. Saving checks that there is a
 * description, at least two complete lines and equal totals. It then writes the header and lines
 * in two SaveChanges calls inside one transaction. The edit constructor runs the default
 * constructor first, then swaps the blank rows for the stored lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    // نموذج عرض لربط الواجهة بسهولة
    public class JournalLineViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Zero means no account is selected yet. Lines with zero here are dropped when saving.
        /// </summary>
        public int AccountId { get; set; }
        public int? CostCenterId { get; set; }

        private decimal _debit;
        /// <summary>
        /// A row holds a positive amount on one side only. Setting a positive debit sets Credit to
        /// 0, and the Credit setter does not touch Debit for a zero value, so the two setters do
        /// not loop. For example, a row with Credit 50 that gets Debit 100 ends with Debit 100 and
        /// Credit 0. A zero or negative value leaves the other side unchanged.
        /// </summary>
        public decimal Debit
        {
            get => _debit;
            set
            {
                _debit = value;
                if (_debit > 0) Credit = 0; // تصفير الدائن إذا كتب في المدين
                OnPropertyChanged(nameof(Debit));
            }
        }

        private decimal _credit;
        /// <summary>
        /// Mirrors Debit: a positive credit sets Debit to 0, and both changes raise PropertyChanged
        /// so the grid shows both cells.
        /// </summary>
        public decimal Credit
        {
            get => _credit;
            set
            {
                _credit = value;
                if (_credit > 0) Debit = 0; // تصفير المدين إذا كتب في الدائن
                OnPropertyChanged(nameof(Credit));
            }
        }

        public string? LineDescription { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    public partial class JournalEntryWindow : Window
    {
        /// <summary>
        /// Null means a new entry. A value selects edit mode in BtnSave_Click and changes the
        /// success message.
        /// </summary>
        private int? _editingEntryId = null;
        public ObservableCollection<JournalLineViewModel> JournalLines { get; set; } = new ObservableCollection<JournalLineViewModel>();

        /// <summary>
        /// Filled by LoadDropdownData and read from XAML through the DataContext set there.
        /// </summary>
        public List<Account> AnalyticalAccounts { get; set; }
        public List<CostCenter> ActiveCostCenters { get; set; }

        public JournalEntryWindow()
        {
            InitializeComponent();

            dpEntryDate.SelectedDate = DateTime.Now;
            LoadDropdownData();

            dgLines.ItemsSource = JournalLines;
            // A new entry starts with two empty rows, one for each side.
            JournalLines.Add(new JournalLineViewModel());
            JournalLines.Add(new JournalLineViewModel());
        }

        public JournalEntryWindow(int entryIdToEdit) : this()
        {
            _editingEntryId = entryIdToEdit;
            // this() has already added two blank rows, so they are cleared before the stored lines
            // are loaded. If the id is not found, the grid stays empty.
            JournalLines.Clear();
            LoadExistingEntry(entryIdToEdit);
        }

        private void LoadExistingEntry(int entryId)
        {
            using (var context = new OperaPosDbContext())
            {
                var existingEntry = context.JournalEntries
                                           .Include(j => j.JournalEntryLines)
                                           .FirstOrDefault(j => j.EntryId == entryId);

                if (existingEntry != null)
                {
                    dpEntryDate.SelectedDate = existingEntry.EntryDate;
                    txtDescription.Text = existingEntry.Description;

                    foreach (var line in existingEntry.JournalEntryLines)
                    {
                        // The stored amounts are nullable and become 0 here. Debit is assigned
                        // before Credit, so if both stored values were positive, the Credit setter
                        // would set the debit to 0.
                        JournalLines.Add(new JournalLineViewModel
                        {
                            AccountId = line.AccountId,
                            CostCenterId = line.CostCenterId,
                            Debit = line.Debit ?? 0,
                            Credit = line.Credit ?? 0,
                            LineDescription = line.Description
                        });
                    }
                    // Loading rows does not raise cell-edit events, so totals are computed
                    // explicitly.
                    UpdateTotals();
                }
            }
        }
        /// <summary>
        /// Leaf accounts are those that no account names as its parent. For example, if accounts 11
        /// and 12 have parent 10, then parentIds is {10}, so 11 and 12 are listed and 10 is not.
        /// The parent ids are loaded first, then used in a second query.
        /// </summary>
        private void LoadDropdownData()
        {
            using (var context = new OperaPosDbContext())
            {
                // 1. نجيب أرقام الحسابات اللي هي أباء (عشان ما نسمح بالترحل عليها)
                var parentIds = context.Accounts
                                       .Where(a => a.ParentAccountId != null)
                                       .Select(a => a.ParentAccountId)
                                       .Distinct().ToList();

                // 2. نجيب فقط الحسابات الأبناء (أوراق الشجرة)
                var leafAccounts = context.Accounts
                                          .Where(a => !parentIds.Contains(a.AccountId))
                                          .OrderBy(a => a.AccountCode)
                                          .ToList();

                // Builds new, untracked Account objects that carry only the id and a "code - name"
                // display text for the dropdown.
                AnalyticalAccounts = leafAccounts
                    .Select(a => new Account
                    {
                        AccountId = a.AccountId,
                        AccountName = $"{a.AccountCode} - {a.AccountName}"
                    })
                    .ToList();

                // تحميل مراكز التكلفة النشطة (ترتيب وفلترة)
                ActiveCostCenters = context.CostCenters
                                           .Where(c => c.IsActive)
                                           .OrderBy(c => c.CostCenterName)
                                           .ToList();
            }

            // ربط مصدر البيانات من الواجهة البرمجية (ضمان قراءة الـ XAML لهذه الخصائص)
            this.DataContext = this;
        }

        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            // A new row has zero amounts, so the totals do not change.
            JournalLines.Add(new JournalLineViewModel());
        }

        private void BtnRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // In the grid's row template, the button's DataContext is the row's
            // JournalLineViewModel, which identifies the row to remove.
            if (sender is Button btn && btn.DataContext is JournalLineViewModel line)
            {
                JournalLines.Remove(line);
                UpdateTotals();
            }
        }

        private void DgLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // تحديث الإجماليات عند الخروج من خلية تم تعديلها
            Dispatcher.BeginInvoke(new Action(() => UpdateTotals()), DispatcherPriority.Background);
        }

        /// <summary>
        /// Sums every row, including rows still without an account. The difference is shown as an
        /// absolute value, and its color shows whether the entry balances: for example, debit 150
        /// and credit 100 show 50.00 in red.
        /// </summary>
        private void UpdateTotals()
        {
            decimal totalDebit = JournalLines.Sum(l => l.Debit);
            decimal totalCredit = JournalLines.Sum(l => l.Credit);
            decimal diff = totalDebit - totalCredit;

            txtTotalDebit.Text = totalDebit.ToString("N2");
            txtTotalCredit.Text = totalCredit.ToString("N2");
            txtDifference.Text = Math.Abs(diff).ToString("N2");

            if (diff == 0)
            {
                txtDifference.Foreground = Brushes.LightGreen; // متزن
            }
            else
            {
                txtDifference.Foreground = Brushes.Red; // غير متزن
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 1. التحقق من البيان العام
            if (string.IsNullOrWhiteSpace(txtDescription.Text))
            {
                MessageBox.Show("الرجاء إدخال البيان العام للقيد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 2. تصفية الأسطر الفارغة أو غير المكتملة
            var validLines = JournalLines.Where(l => l.AccountId > 0 && (l.Debit > 0 || l.Credit > 0)).ToList();

            // A valid line needs an account and a positive amount. Two debit-only lines pass this
            // count, but then total credit is 0 and the balance check below rejects them.
            if (validLines.Count < 2)
            {
                MessageBox.Show("يجب أن يحتوي القيد على طرفين على الأقل (مدين ودائن) وتحديد حساب لكل طرف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 3. الحماية المحاسبية: التأكد من توازن القيد
            decimal totalDebit = validLines.Sum(l => l.Debit);
            decimal totalCredit = validLines.Sum(l => l.Credit);

            // Decimal comparison is exact, so any difference, however small, blocks saving.
            if (totalDebit != totalCredit)
            {
                MessageBox.Show($"القيد غير متزن! \nإجمالي المدين: {totalDebit} \nإجمالي الدائن: {totalCredit}\nالفرق: {Math.Abs(totalDebit - totalCredit)}", "قيد مرفوض", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            using (var context = new OperaPosDbContext())
            {
                using (var transaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        JournalEntry entry;

                        // === حالة التعديل ===
                        if (_editingEntryId.HasValue)
                        {
                            entry = context.JournalEntries.Find(_editingEntryId.Value);
                            // The return leaves the transaction uncommitted, and it is disposed
                            // without writing anything. No message is shown.
                            if (entry == null) return; // قيد غير موجود

                            entry.EntryDate = dpEntryDate.SelectedDate ?? DateTime.Now;
                            entry.Description = txtDescription.Text.Trim();
                            // Marks the edited entry as not synced.
                            entry.IsSynced = false;

                            // حذف الأسطر القديمة
                            var oldLines = context.JournalEntryLines.Where(l => l.EntryId == _editingEntryId.Value);
                            // The old lines are deleted at the first SaveChanges, before the
                            // replacement lines are added.
                            context.JournalEntryLines.RemoveRange(oldLines);
                        }
                        // === حالة القيد الجديد ===
                        else
                        {
                            entry = new JournalEntry
                            {
                                EntryDate = dpEntryDate.SelectedDate ?? DateTime.Now,
                                Description = txtDescription.Text.Trim(),
                                ReferenceType = "Manual_Journal",
                                IsSynced = false
                            };
                            context.JournalEntries.Add(entry);
                        }

                        // The header is saved first so a new entry gets its generated EntryId
                        // before the lines reference it. In edit mode, this same call also deletes
                        // the old lines.
                        context.SaveChanges(); // حفظ الرأس

                        foreach (var line in validLines)
                        {
                            context.JournalEntryLines.Add(new JournalEntryLine
                            {
                                EntryId = entry.EntryId,
                                AccountId = line.AccountId,
                                CostCenterId = line.CostCenterId,
                                Debit = line.Debit,
                                Credit = line.Credit,
                                Description = string.IsNullOrWhiteSpace(line.LineDescription) ? txtDescription.Text.Trim() : line.LineDescription.Trim()
                            });
                        }

                        // 6. الحفظ النهائي وتثبيت العملية
                        context.SaveChanges();
                        // Commit makes both saves permanent together. Without it, the header and
                        // lines would be undone when the transaction is disposed.
                        transaction.Commit();

                        MessageBox.Show(_editingEntryId.HasValue ? "تم تعديل القيد بنجاح!" : "تم حفظ وترحيل القيد بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back also undoes the header save that already ran, so neither a
                        // header without lines nor a partial edit remains.
                        transaction.Rollback();
                        MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "خطأ قاعدة بيانات", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching the database. Any unsaved rows are discarded.
            this.Close();
        }
    }
}
