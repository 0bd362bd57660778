/*
 * Opens a cashier's work shift. The starting cash, with empty or unparsable text taken as 0, is
 * saved in a new WorkShift row marked Open with zero sales totals for the current user. That row
 * then becomes ShiftManager's current shift, a background data sync is started, and the dialog
 * closes with true. Typing in the cash box is limited to digits and dots.
 */
using Jaltatec.Models;
using Jaltatec.Services;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Jaltatec.Views
{
    public partial class OpenShiftWindow : Window
    {
        public OpenShiftWindow()
        {
            InitializeComponent();
            txtStartCash.Focus();
            txtStartCash.SelectAll();
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            decimal startingCash = 0;
            // Text such as "1..5" passes the input filter but fails to parse, so it becomes 0
            // rather than being rejected.
            if (!decimal.TryParse(txtStartCash.Text, out startingCash)) startingCash = 0;

            using (var context = new OperaPosDbContext())
            {
                var shift = new WorkShift
                {
                    UserId = App.CurrentUser.UserId,
                    StartTime = DateTime.Now,
                    StartingCash = startingCash,
                    Status = "Open",
                    TotalCashSales = 0,
                    TotalCardSales = 0,
                    IsSynced = false // 1. نعلمها بأنها غير مرفوعة للسحاب حالياً
                };
                context.WorkShifts.Add(shift);
                // The shift is saved before it is set as the current shift.
                context.SaveChanges();

                ShiftManager.CurrentShift = shift;
                // The sync runs on a thread pool thread and its exceptions are swallowed, so a
                // failure there does not affect the opened shift, and the window closes without
                // waiting for it.
                Task.Run(async () => { try { await new DataSyncService().SyncUnsavedDataAsync(); } catch { } });
            }

            MessageBox.Show("تم فتح الوردية بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Matches any character that is not a digit or a dot; setting Handled stops such typed
            // text, so minus signs and commas cannot be entered.
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
