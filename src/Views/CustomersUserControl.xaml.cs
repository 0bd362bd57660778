/*
 * Lists active customers with a balance computed from journal lines, adds new customers, and opens
 * a statement window for a chosen customer. Each method opens its own short-lived
 * OperaPosDbContext, so nothing is shared between calls except the controls. Saving a customer
 * with a positive opening balance also writes a two-line journal entry that debits the account
 * coded "1130" for that customer and credits the account coded "3100". After saving, or after the
 * statement window closes, the grid is reloaded so the balances shown reflect new journal lines.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views;

public partial class CustomersUserControl : UserControl
{
    public CustomersUserControl()
    {
        InitializeComponent();
        LoadCustomers();
        SetupVisibility();
    }

    private void SetupVisibility()
    {
        using var context = new OperaPosDbContext();
        // Only the first settings row is read; when there is no settings row the tier panel stays
        // visible.
        var settings = context.AppSettings.FirstOrDefault();
        // إخفاء اختيار الشريحة إن لم يكن النظام جملة
        if (settings != null && !settings.IsWholesale && panelPriceTier != null)
        {
            panelPriceTier.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadCustomers()
    {
        try
        {
            using var context = new OperaPosDbContext();
            // Only active customers are listed, and the balance is computed inside the same query
            // for each customer.
            var customers = context.Customers
                .Where(c => c.IsActive)
                .Select(c => new CustomerViewModel
                {
                    CustomerId = c.CustomerId,
                    CustomerName = c.CustomerName,
                    Phone = c.Phone,
                    CreditLimit = c.CreditLimit,
                    // حساب الرصيد الصافي (عليه - له):
                    CurrentBalance = context.JournalEntryLines
                                        .Where(l => l.CustomerId == c.CustomerId && l.Account.AccountCode == "1130")
                                        .Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0))
                })
                .OrderByDescending(c => c.CustomerId)
                .ToList();

            // Rows are ordered by CustomerId descending, so the newest customers appear first.
            dgCustomers.ItemsSource = customers;
        }
        catch (Exception ex)
        {
            // On failure the grid keeps whatever ItemsSource it had before.
            MessageBox.Show("حدث خطأ أثناء تحميل العملاء: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnSaveCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtCustomerName.Text))
        {
            MessageBox.Show("اسم العميل مطلوب!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty or non-numeric credit limit is stored as null rather than zero.
        decimal? creditLimit = null;
        if (decimal.TryParse(txtCreditLimit.Text, out decimal val))
        {
            creditLimit = val;
        }

        decimal openingBalance = 0;
        // A failed parse leaves openingBalance at 0, so no journal entry is written for blank or
        // invalid input.
        decimal.TryParse(txtOpeningBalance.Text, out openingBalance);

        try
        {
            using var context = new OperaPosDbContext();

            // "Retail" is used when no tier item is selected or its Tag is null.
            string priceTier = "Retail";
            if (cmbPriceTier.SelectedItem is ComboBoxItem cbi && cbi.Tag != null)
            {
                priceTier = cbi.Tag.ToString() ?? "Retail";
            }

            var newCustomer = new Customer
            {
                CustomerName = txtCustomerName.Text.Trim(),
                Phone = txtPhone.Text.Trim(),
                Address = txtAddress.Text.Trim(),
                CreditLimit = creditLimit,
                OpeningBalance = openingBalance,
                PriceTier = priceTier,
            };

            context.Customers.Add(newCustomer);
            // Saving here makes the database-generated CustomerId available for the customer's
            // journal line below.
            context.SaveChanges();

            // Zero and negative opening balances skip the journal entry entirely.
            if (openingBalance > 0)
            {
                var customerAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "1130");
                var capitalAccount = context.Accounts.FirstOrDefault(a => a.AccountCode == "3100");

                // The customer row is already committed at this point, so when either account is
                // missing only the warning below is shown.
                if (customerAccount != null && capitalAccount != null)
                {
                    var journalEntry = new JournalEntry
                    {
                        EntryDate = DateTime.Now,
                        Description = "إثبات رصيد افتتاحي للعميل: " + newCustomer.CustomerName,
                        ReferenceType = "OpeningBalance"
                    };

                    context.JournalEntries.Add(journalEntry);
                    // The entry is saved first so its generated EntryId can be set on both lines.
                    context.SaveChanges();

                    // Example: an opening balance of 500 gives a debit of 500 on the "1130" line
                    // tagged with this customer and a credit of 500 on the "3100" line, so the
                    // entry nets to zero and LoadCustomers shows a balance of 500.
                    context.JournalEntryLines.Add(new JournalEntryLine {
                        EntryId = journalEntry.EntryId,
                        AccountId = customerAccount.AccountId,
                        CustomerId = newCustomer.CustomerId,
                        Debit = openingBalance,
                        Credit = 0,
                        Description = "رصيد افتتاحي"
                    });

                    context.JournalEntryLines.Add(new JournalEntryLine {
                        EntryId = journalEntry.EntryId,
                        AccountId = capitalAccount.AccountId,
                        Debit = 0,
                        Credit = openingBalance,
                        Description = "رصيد افتتاحي ذمم عملاء"
                    });
                    
                    context.SaveChanges();
                }
                else
                {
                    MessageBox.Show("لم يتم تسجيل الرصيد الافتتاحي لأن حساب العملاء (1130) أو رأس المال (3100) غير موجود في شجرة الحسابات.", "تنبيه محاسبي", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            MessageBox.Show("تم حفظ العميل بنجاح!", "تم", MessageBoxButton.OK, MessageBoxImage.Information);

            // مسح الحقول
            txtCustomerName.Clear();
            // The price tier selection is not reset along with the text fields.
            txtPhone.Clear();
            txtAddress.Clear();
            txtCreditLimit.Clear();
            txtOpeningBalance.Clear();

            // Reloading shows the new customer and any opening balance just posted.
            LoadCustomers();
        }
        catch (Exception ex)
        {
            MessageBox.Show("حدث خطأ أثناء الحفظ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnViewStatement_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is expected to carry the customer id; a missing or non-numeric Tag does
        // nothing.
        if (sender is Button btn && btn.Tag != null)
        {
            if (int.TryParse(btn.Tag.ToString(), out int customerId))
            {
                var stmtWin = new CustomerStatementWindow(customerId);
                // ShowDialog blocks until the statement window closes, so the reload below runs
                // only afterwards.
                stmtWin.ShowDialog();
                LoadCustomers(); // Refresh to update balance if any payments were made inside
            }
        }
    }
}
