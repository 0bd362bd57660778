/*
 * Builds a same-day risk view of cashier actions from the audit log. Today's log rows are loaded
 * once, counted into three summary totals, then grouped by employee and action type. Each group
 * becomes a FraudAlertModel with a translated action label and a risk level chosen by per-type
 * thresholds. The grid lists the most serious alerts first.
 */
using System;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using Jaltatec.Models;

namespace Jaltatec.Views;

/// <summary>
/// One grid row per employee and action type group.
/// </summary>
public class FraudAlertModel
{
    public string? EmployeeName { get; set; }
    public string? ActionTypeDisplay { get; set; }
    public int Count { get; set; }
    public decimal TotalValue { get; set; }
    public string? RiskLevel { get; set; }
}

public partial class FraudAnalysisWindow : Window
{
    public FraudAnalysisWindow()
    {
        InitializeComponent();
        LoadAnalysis();
    }

    private void LoadAnalysis()
    {
        try
        {
            using var context = new OperaPosDbContext();
            
            // 1. جلب سجلات اليوم فقط لأغراض الإنذار اللحظي
            var today = DateTime.Today;
            // Include loads User so Username is available when the rows are grouped in memory;
            // only rows stamped since local midnight are fetched.
            var logs = context.AuditLogs
                .Include(l => l.User)
                .Where(l => l.Timestamp >= today)
                .ToList();

            // 2. حساب مؤشرات القلق
            int voidCount = logs.Count(l => l.ActionType == "ItemRemoved" || l.ActionType == "ItemQuantityDecreased");
            int clearCount = logs.Count(l => l.ActionType == "CartCleared");
            int returnCount = logs.Count(l => l.ActionType == "InvoiceReturn");

            // The void total counts both item removals and quantity decreases.
            txtVoidCount.Text = voidCount.ToString();
            txtClearCount.Text = clearCount.ToString();
            txtReturnCount.Text = returnCount.ToString();

            // 3. تجميع البيانات حسب الموظف لكشف الأنماط
            var empStats = logs.GroupBy(l => new { l.UserId, l.User.Username, l.ActionType })
                .Select(g => new {
                    User = g.Key.Username,
                    Type = g.Key.ActionType,
                    Count = g.Count(),
                    TotalVal = g.Sum(x => x.Value)
                })
                .ToList();

            // Each group is converted to an alert row, including groups whose action type has no
            // threshold.
            var alerts = new List<FraudAlertModel>();
            foreach (var stat in empStats)
            {
                string risk = "عادي";
                // Action types not matched below keep their raw name and the default risk level.
                string displayType = stat.Type;

                if (stat.Type == "ItemRemoved")
                {
                    displayType = "حذف صنف من السلة";
                    // More than 5 removals is the highest level, 3 to 5 is medium, and 1 or 2
                    // stays at the default.
                    if (stat.Count > 5) risk = "مرتفع جداً";
                    else if (stat.Count > 2) risk = "متوسط";
                }
                else if (stat.Type == "CartCleared")
                {
                    displayType = "إلغاء فاتورة بالكامل";
                    // A single cart clear by an employee in a day is enough for the highest level.
                    if (stat.Count >= 1) risk = "مرتفع جداً"; // تحذير فوري لإلغاء الفاتورة
                }
                else if (stat.Type == "InvoiceReturn")
                {
                    displayType = "عملية إرجاع";
                    // Returns are judged by total value, not count: two returns worth 300 each
                    // total 600 and become medium.
                    if (stat.TotalVal > 500) risk = "متوسط";
                }

                alerts.Add(new FraudAlertModel
                {
                    EmployeeName = stat.User,
                    ActionTypeDisplay = displayType,
                    Count = stat.Count,
                    TotalValue = stat.TotalVal,
                    RiskLevel = risk
                });
            }

            // Sorting on the boolean tests puts true first, giving highest-risk rows, then medium,
            // then the rest.
            dgAlerts.ItemsSource = alerts.OrderByDescending(a => a.RiskLevel == "مرتفع جداً").ThenByDescending(a => a.RiskLevel == "متوسط");
        }
        catch (Exception ex)
        {
            // On failure the counters and grid are left unchanged.
            MessageBox.Show("حدث خطأ في جلب البيانات: " + ex.Message);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
