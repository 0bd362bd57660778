using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views;

/// <summary>
/// One statement row. Balance is the running balance after this line, counting from the oldest
/// line.
/// </summary>
public class StatementItem
{
    public DateTime Date { get; set; }
    public string? Reference { get; set; }
    public string? Description { get; set; }
    public decimal Debit { get; set; }  // مدين (للعميل: زيادة دين)
    public decimal Credit { get; set; } // دائن (للعميل: تسديد دفعة)
    public decimal Balance { get; set; } // الرصيد التراكمي
}


public partial class CustomerStatementWindow : Window
{
    /// <summary>
    /// Set once in the constructor. Every query in this window filters on it.
    /// </summary>
    private int _customerId;

    public CustomerStatementWindow(int customerId)
    {
        InitializeComponent();
        _customerId = customerId;
        LoadStatementData();
    }

    private void LoadStatementData()
    {
        try
        {
            using (var context = new OperaPosDbContext())
            {
                // If the customer is not found, no lines are loaded and the window closes once
                // shown; a window closed in its constructor makes the caller's ShowDialog throw.
                var customer = context.Customers.Find(_customerId);
                if (customer == null)
                {
                    MessageBox.Show("العميل غير موجود.", "خطأ");
                    Loaded += (s, e) => this.Close();
                    return;
                }

                txtCustomerName.Text = $"العميل: {customer.CustomerName}";
                txtCustomerPhone.Text = $"الهاتف: {customer.Phone ?? "غير مسجل"}";

                // جلب جميع سطور المحاسبة المرتبطة بحساب العملاء (1130) والمرتبطة بهذا العميل تحديداً
                // نرتبها زمنياً تصاعدياً لسحب الرصيد بشكل منطقي، وسنعرضها تنازلياً في النهاية
                var entries = context.JournalEntryLines
                    .Include(l => l.JournalEntry)
                    .Where(l => l.CustomerId == _customerId && l.Account.AccountCode == "1130")
                    .OrderBy(l => l.JournalEntry.EntryDate)
                    .ToList();

                var statement = new List<StatementItem>();

                decimal totalDebit = 0;   // إجمالي المدين (L.E الآجل/ديون)
                decimal totalCredit = 0;  // إجمالي الدائن (L.E المسددة)
                decimal runningBalance = 0;

                foreach (var line in entries)
                {
                    // A null debit or credit counts as zero in the totals and the balance.
                    decimal debit = line.Debit ?? 0;
                    decimal credit = line.Credit ?? 0;

                    totalDebit += debit;
                    totalCredit += credit;

                    // حساب الرصيد التراكمي كمودي
                    runningBalance += (debit - credit);

                    // تجهيز المرجع
                    string refId = line.JournalEntry.ReferenceId?.ToString() ?? "-";

                    // ترجمة نوع العملية لنص عربي مقروء
                    string rawDescription = line.Description ?? line.JournalEntry.Description;
                    // A known ReferenceType replaces the line or entry description. Other types
                    // keep the stored text.
                    if (line.JournalEntry.ReferenceType == "Invoice_Sale") rawDescription = "مبيعات آجلة (فاتورة)";
                    else if (line.JournalEntry.ReferenceType == "Invoice_Return") rawDescription = "مرتجع مبيعات";
                    else if (line.JournalEntry.ReferenceType == "Voucher_Receipt") rawDescription = "سند قبض (تسديد دفعة)";
                    else if (line.JournalEntry.ReferenceType == "OpeningBalance") rawDescription = "رصيد افتتاحي (ديون سابقة)";

                    // An entry with no date is shown with the time the statement was loaded.
                    statement.Add(new StatementItem
                    {
                        Date = line.JournalEntry.EntryDate ?? DateTime.Now,
                        Reference = refId,
                        Description = rawDescription,
                        Debit = debit,
                        Credit = credit,
                        Balance = runningBalance
                    });
                }

                // عكس الترتيب لعرض آخر الحركات في أعلى القائمة
                statement.Reverse();

                // The balances were computed oldest first, so after the reverse each row still
                // shows its own balance. For example, a 100 debit then a 40 credit give 100 and
                // 60, shown as 60 on top and 100 below.
                dgStatement.ItemsSource = statement;

                // تحديث الإجماليات في المربعات السفلية
                txtTotalDebit.Text = $"{App.CurrencySymbol} {totalDebit:N2}";
                txtTotalCredit.Text = $"{App.CurrencySymbol} {totalCredit:N2}";
                // This equals totalDebit minus totalCredit. A positive value means the customer
                // owes.
                txtFinalBalance.Text = $"{App.CurrencySymbol} {runningBalance:N2}";
            }
        }
        catch (Exception ex)
        {
            // On failure the window stays open, with any fields filled before the error.
            MessageBox.Show($"حدث خطأ أثناء تحميل كشف الحساب:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
