/*
 * Assembles one SyncAIReports object from the store's data. It holds product profitability,
 * slow-moving stock, an expense breakdown, a ledger-based diagnosis, today's cashier void and
 * return activity, and stock run-out predictions. GetAIReports builds each section in turn against
 * the given OperaPosDbContext. It reads without change tracking and does most filtering and
 * grouping in memory after a ToList. Several sections share one 30-day window, and the stock
 * counters are filled as every product is scored. Any exception in any section discards the
 * partial report and the method returns null.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using Jaltatec.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;


namespace Jaltatec.Services
{
    public partial class DataSyncService
    {
        // جمع البيانات للتقارير الذكية
        private SyncAIReports GetAIReports(OperaPosDbContext context, string currencySymbol)
        {
            // Every section sits inside this one try, so a failure in any query or calculation
            // loses the whole report, not just that section.
            try
            {
                SyncAIReports aiReport = new SyncAIReports();
                DateTime today = DateTime.Today;
                // startDate is midnight thirty days back. Dead stock and both prediction loops use
                // it as their window. Profitability, expenses and the diagnosis read all history,
                // and the fraud section reads only today.
                DateTime startDate = today.AddDays(-30); // آخر 30 يوم

                // 1. تحليل المربحات (Profitability) 📈
                    aiReport.Profitability = context.InvoiceDetails
                        .AsNoTracking()
                        .Include(d => d.Product) // نحتاج المنتج لنعرف سعر الشراء
                        .Where(d => d.Invoice.TransactionType == "Sale" && d.Invoice.Status == "Completed")
                        .GroupBy(d => d.ProductId)
                        .Select(g => new
                        {
                            ProductName = g.First().Product.ProductName,
                            TotalQty = g.Sum(x => x.Quantity),

                            // الإيراد الفعلي (بكم بعنا؟) نجمع من الفواتير لأن سعر البيع قد يتغير بالخصومات
                            Revenue = g.Sum(x => x.TotalPrice ?? 0),

                            // التكلفة الفعلية (بكم شرينا البضاعة؟) - يعتمد على سعر الشراء في صفحة المنتج
                            Cost = g.Sum(x => x.Quantity * x.Product.PurchasePrice)
                        })
                        .ToList()
                        .Select(x => new ProductProfitability
                        {
                            ProductName = x.ProductName,
                            QtySold = x.TotalQty,

                            TotalRevenue = x.Revenue,
                            TotalCost = x.Cost,
                        })
                        .OrderByDescending(x => x.NetProfit) // الأكثر ربحاً بالفلوس وليس بالنسبة بس
                        .Take(30)
                        .ToList();
                // 2. تحليل البضاعة الراكدة (Dead Stock) 🧊
                var sellableProducts = context.Products
                    .AsNoTracking()
                    .Include(p => p.InvoiceDetails)
                        .ThenInclude(d => d.Invoice)
                    .Where(p => p.CurrentStock > 0 && (p.IsService == false || p.IsService == null))
                    .ToList(); // Fetch to memory because LINQ to Entities cannot translate DateTime.Now - p.CreatedAt

                aiReport.DeadStock = new List<DeadStockItem>();

                foreach (var p in sellableProducts)
                {
                    // Age is measured from CreatedAt to the current time. A product created 20
                    // days ago is skipped here even if it has never sold, and it cannot appear as
                    // dead stock until it is older than 30 days.
                    var daysExisted = (DateTime.Now - p.CreatedAt).TotalDays;
                    if (daysExisted <= 30) continue; // Skip if newly added

                    var recentSalesQty = p.InvoiceDetails
                        .Where(d => d.Invoice != null && d.Invoice.Status == "Completed" && (d.Invoice.TransactionType == "Sale" || d.Invoice.TransactionType == "Return") && d.Invoice.InvoiceDate >= startDate)
                        .Sum(d => d.Quantity);

                    // Fewer than 3 units on completed sales (net of returns) inside the window marks
                    // the product as dead. Purchases, quotations and other statuses are ignored.
                    if (recentSalesQty < 3)
                    {
                        // This looks over the product's whole history, not just the window, and
                        // counts only completed Sale lines, so returns never set the date. With no
                        // such line, FirstOrDefault on the nullable dates gives null.
                        var lastSaleDate = p.InvoiceDetails
                            .Where(d => d.Invoice != null && d.Invoice.Status == "Completed" && d.Invoice.TransactionType == "Sale")
                            .OrderByDescending(d => d.Invoice.InvoiceDate)
                            .Select(d => d.Invoice.InvoiceDate)
                            .FirstOrDefault();

                        // TimeSpan.Days drops the fraction, so a last sale 45.7 days ago shows as
                        // 45.
                        string daysSinceLastSale = lastSaleDate == null ? "لم يباع أبداً" : $"{(DateTime.Now - lastSaleDate.Value).Days} يوم";

                        // FrozenCapital, used for ordering below, is not set in this initializer
                        // and comes from the DeadStockItem model itself.
                        aiReport.DeadStock.Add(new DeadStockItem
                        {
                            ProductName = p.ProductName,
                            CurrentStock = p.CurrentStock ?? 0,
                            UnitCost = p.PurchasePrice,
                            DaysSinceLastSale = daysSinceLastSale,
                        });
                    }
                }
                // Only the 30 items with the largest FrozenCapital survive, highest first.
                aiReport.DeadStock = aiReport.DeadStock.OrderByDescending(x => x.FrozenCapital).Take(30).ToList();

                // 3. تحليل المصروفات (Expenses) 💸
                var expensesRaw = context.JournalEntryLines
                    .AsNoTracking()
                    .Include(l => l.Account)
                    .Where(l => l.Account != null &&
                                l.Account.AccountCode.StartsWith("5") &&
                                !l.Account.AccountCode.StartsWith("51") &&
                                l.Debit > 0)
                    .ToList()
                    .GroupBy(l => l.Account.AccountName)
                    .Select(g => new { Name = g.Key, Total = g.Sum(x => x.Debit ?? 0) })
                    .OrderByDescending(x => x.Total)
                    .ToList();

                // expensesRaw keeps accounts whose code starts with 5 but not 51, so codes
                // starting with 55 are included here, unlike in the admin total of the diagnosis.
                decimal grandTotalExp = expensesRaw.Sum(x => x.Total);
                // This prevents division by zero. Every kept line has Debit above zero, so the
                // total is zero only when the list is empty and no percentages are computed.
                if (grandTotalExp == 0) grandTotalExp = 1;

                // Each share is that account's debits over all of them. For example, totals of 300
                // and 100 give 75 and 25.
                aiReport.Expenses = expensesRaw.Select(x => new ExpenseItem
                {
                    ExpenseName = x.Name,
                    Amount = x.Total,
                    Percentage = (double)((x.Total / grandTotalExp) * 100)
                }).ToList();

                // 5. تشخيص صحة المالية 🏥
                aiReport.DiagnosisList = new List<SyncDiagnosisResult>();

                // The net balance per account code is credits minus debits over all journal lines.
                // Accounts starting with 4 normally come out positive and the 5 accounts negative,
                // which is why the expense sums below flip the sign.
                var balances = context.JournalEntryLines
                    .AsNoTracking()
                    .Include(l => l.Account)
                    .Where(l => l.Account != null)
                    .GroupBy(l => l.Account.AccountCode)
                    .Select(g => new
                    {
                        Code = g.Key,
                        NetBalance = g.Sum(x => (x.Credit ?? 0) - (x.Debit ?? 0))
                    })
                    .ToList();

                // Code prefixes split the ledger as follows: 4 is sales, 51 is cost of goods, 55
                // is damage, and any other 5 code is administrative. A 55 code is kept out of the
                // admin total so it is not counted twice.
                decimal totalSalesAmt = balances.Where(a => a.Code.StartsWith("4")).Sum(a => a.NetBalance);
                decimal totalCostAmt = balances.Where(a => a.Code.StartsWith("51")).Sum(a => -a.NetBalance);
                decimal totalDamageAmt = balances.Where(a => a.Code.StartsWith("55")).Sum(a => -a.NetBalance);
                decimal totalAdminAmt = balances.Where(a => a.Code.StartsWith("5") && !a.Code.StartsWith("51") && !a.Code.StartsWith("55")).Sum(a => -a.NetBalance);

                // For example, sales 10000, cost 6000, admin 2500 and damage 500 give an estimated
                // profit of 1000.
                decimal estimatedNetProfit = totalSalesAmt - totalCostAmt - (totalAdminAmt + totalDamageAmt);

                // A profit of exactly zero falls into the deficit status.
                aiReport.DiagnosisStatus = estimatedNetProfit > 0 ? "أرباح جيدة" : "عجز مالي";
                aiReport.DiagnosisNetProfit = estimatedNetProfit;

                // This check comes first because every ratio below divides by totalSalesAmt.
                if (totalSalesAmt == 0)
                {
                    aiReport.DiagnosisList.Add(new SyncDiagnosisResult { Title = "لا توجد مبيعات", Message = "لم يتم تسجيل أي مبيعات بعد للتحليل.", RiskLevel = "Info" });
                }
                else
                {
                    // For example, cost 8000 on sales 10000 gives 80, which is above 75 and raises
                    // a High risk. A ratio of 35 counts as an excellent margin. A ratio of exactly
                    // 0 raises neither.
                    decimal cogsRatio = (totalCostAmt / totalSalesAmt) * 100;
                    if (cogsRatio > 75)
                    {
                        aiReport.DiagnosisList.Add(new SyncDiagnosisResult { Title = "تكلفة بضاعة مرتفعة", Message = $"تكلفة البضاعة تلتهم {cogsRatio:N1}% من المبيعات.", RiskLevel = "High" });
                    }
                    else if (cogsRatio < 40 && cogsRatio > 0)
                    {
                        aiReport.DiagnosisList.Add(new SyncDiagnosisResult { Title = "هامش ربح ممتاز", Message = "التسعير قوي وتكلفة البضاعة منخفضة.", RiskLevel = "Good" });
                    }

                    // For example, admin 3500 on sales 10000 gives 35, which is above 30 and
                    // raises a Warning.
                    decimal adminRatio = (totalAdminAmt / totalSalesAmt) * 100;
                    if (adminRatio > 30)
                    {
                        aiReport.DiagnosisList.Add(new SyncDiagnosisResult { Title = "مصروفات تشغيلية عالية", Message = $"نفقاتك الإدارية تمثل {adminRatio:N1}% من المبيعات.", RiskLevel = "Warning" });
                    }

                    if (totalDamageAmt > 0)
                    {
                        // This is only computed when damage is positive. For example, damage 400
                        // on sales 10000 gives 4, which is above 3 and raises a High risk. Damage
                        // 200 gives 2 and no entry.
                        decimal damageRatio = (totalDamageAmt / totalSalesAmt) * 100;
                        if (damageRatio > 3)
                        {
                            aiReport.DiagnosisList.Add(new SyncDiagnosisResult { Title = "نزيف بسبب التوالف", Message = $"خسائر جرد تمثل {damageRatio:N1}% من المبيعات.", RiskLevel = "High" });
                        }
                    }
                }
                // 6. تحليل الاحتيال والرقابة (Fraud & Audit) 🕵️‍♂️
                var auditLogsToday = context.AuditLogs
                    .AsNoTracking()
                    .Include(l => l.User)
                    .Where(l => l.Timestamp >= today)
                    .ToList();

                // These counts cover all users since midnight. ItemQuantityDecreased is counted as
                // a void here, but the alert loop below has no branch for it, so it never produces
                // an alert.
                aiReport.FraudVoidCount = auditLogsToday.Count(l => l.ActionType == "ItemRemoved" || l.ActionType == "ItemQuantityDecreased");
                aiReport.FraudClearCount = auditLogsToday.Count(l => l.ActionType == "CartCleared");
                aiReport.FraudReturnCount = auditLogsToday.Count(l => l.ActionType == "InvoiceReturn");

                // This gives one row per user and action type, with the number of actions and the
                // sum of their Value.
                var suspiciousUsers = auditLogsToday
                    .GroupBy(l => new { l.UserId, l.User.Username, l.ActionType })
                    .Select(g => new
                    {
                        User = g.Key.Username,
                        Type = g.Key.ActionType,
                        Count = g.Count(),
                        TotalVal = g.Sum(x => x.Value)
                    })
                    .ToList();

                aiReport.FraudAlerts = new List<FraudAlertModel>();

                foreach (var item in suspiciousUsers)
                {
                    // Action types that match no branch keep their raw name and the normal risk,
                    // and the check at 222 then drops them.
                    string risk = "عادي";
                    string displayType = item.Type;

                    if (item.Type == "ItemRemoved")
                    {
                        displayType = "حذف صنف من السلة";
                        // For example, 2 removals stay normal, 3 to 5 removals give medium, and 6
                        // or more give the highest level.
                        risk = item.Count > 5 ? "مرتفع جداً" : item.Count > 2 ? "متوسط" : "عادي";
                    }
                    else if (item.Type == "CartCleared")
                    {
                        displayType = "إلغاء فاتورة بالكامل";
                        // A single cleared cart is enough for the highest level.
                        risk = "مرتفع جداً";
                    }
                    else if (item.Type == "InvoiceReturn")
                    {
                        displayType = "عملية إرجاع";
                        // TotalVal is the user's summed Value over today's returns. Above 500 it
                        // becomes medium, and returns never go higher than medium.
                        risk = item.TotalVal > 500 ? "متوسط" : "عادي";
                    }

                    // Only non-normal rows become alerts, one per user and action type.
                    if (risk != "عادي")
                    {
                        aiReport.FraudAlerts.Add(new FraudAlertModel
                        {
                            EmployeeName = item.User,
                            ActionTypeDisplay = displayType,
                            Count = item.Count,
                            TotalValue = item.TotalVal,
                            RiskLevel = risk
                        });
                    }
                }

                // 7. تحليل توقع نفاذ المخزون (Inventory Prediction) 🔮
                var allComponents = context.ProductComponent
                    .AsNoTracking()
                    .Include(c => c.ChildProduct)
                    .ToList();

                // Any product that is a parent in a component row is treated as composite, whether
                // or not IsComposite is set.
                var compositeProductIds = allComponents
                    .Select(c => c.ParentProductId)
                    .Distinct()
                    .ToList();

                // Simple products exclude services, anything flagged composite and any parent id.
                // Entity Framework sends the Contains over the in-memory id list to the database
                // as a set-membership test.
                var normalProducts = context.Products
                    .AsNoTracking()
                    .Include(p => p.Category)
                    .Include(p => p.InvoiceDetails)
                        .ThenInclude(d => d.Invoice)
                    .Where(p => (p.IsService == false || p.IsService == null) && p.IsComposite != true && !compositeProductIds.Contains(p.ProductId))
                    .ToList();

                // This query has no service filter. A product flagged IsComposite but without
                // component rows is loaded here and then skipped at 332.
                var compositeProducts = context.Products
                    .AsNoTracking()
                    .Include(p => p.Category)
                    .Include(p => p.InvoiceDetails)
                        .ThenInclude(d => d.Invoice)
                    .Where(p => p.IsComposite == true || compositeProductIds.Contains(p.ProductId))
                    .ToList();

                aiReport.InventoryPredictions = new List<InventoryPredictionModel>();

                foreach (var p in normalProducts)
                {
                    // The window uses the same rule as dead stock: completed Sale and Return lines
                    // on or after startDate, summed together.
                    var salesRaw = p.InvoiceDetails
                        .Where(d => d.Invoice != null && d.Invoice.InvoiceDate >= startDate && d.Invoice.Status == "Completed" && (d.Invoice.TransactionType == "Sale" || d.Invoice.TransactionType == "Return"))
                        .Select(d => new { d.Quantity, d.Invoice.InvoiceDate })
                        .ToList();

                    decimal totalSold30 = salesRaw.Sum(x => x.Quantity);
                    // With no lines in the window the span stays 30 and the total is 0, so the
                    // average is 0.
                    double daySpan = 30;

                    var firstSale = salesRaw.OrderBy(x => x.InvoiceDate).FirstOrDefault();
                    if (firstSale != null)
                    {
                        // The span runs from the earliest line in the window to now and is raised
                        // to at least one day. This stops a first sale from today dividing by a
                        // tiny fraction.
                        daySpan = (DateTime.Now - (firstSale.InvoiceDate ?? DateTime.Now)).TotalDays;
                        if (daySpan < 1) daySpan = 1;
                    }

                    // For example, 15 units with the first sale 5 days ago give 3 per day.
                    decimal avgDaily = totalSold30 / (decimal)daySpan;

                    var pred = new InventoryPredictionModel
                    {
                        ProductId = p.ProductId,
                        ProductName = p.ProductName,
                        CategoryName = p.Category?.CategoryName ?? "-",
                        CurrentStock = p.CurrentStock ?? 0,
                        AvgDailySales = avgDaily
                    };

                    // Zero stock is checked before slow sales, so an empty product with no sales
                    // is counted as critical, not stagnant.
                    if (pred.CurrentStock <= 0)
                    {
                        pred.Status = "نفذت";
                        pred.DaysToRunOut = 0;
                        pred.Recommendation = "اطلب كمية فوراً!";
                        aiReport.CriticalStockCount++;
                    }
                    else if (avgDaily < 0.1m)
                    {
                        // The value 999 places stagnant products after every dated one in the
                        // final ascending sort.
                        pred.DaysToRunOut = 999;
                        pred.Status = "راكد";
                        pred.Recommendation = "بطيء جداً";
                        aiReport.StagnantStockCount++;
                    }
                    else
                    {
                        // The cast truncates. Stock 12 at 3 per day gives 4, which is a warning.
                        // Stock 5 gives 1.66 and then 1, which is critical. Six days or more is
                        // safe.
                        pred.DaysToRunOut = (int)(pred.CurrentStock / avgDaily);
                        if (pred.DaysToRunOut < 2)
                        {
                            pred.Status = "خطر";
                            pred.Recommendation = "حرج جداً!";
                            aiReport.CriticalStockCount++;
                        }
                        else if (pred.DaysToRunOut <= 5)
                        {
                            pred.Status = "تحذير";
                            pred.Recommendation = "سينفذ قريباً";
                            aiReport.WarningStockCount++;
                        }
                        else
                        {
                            pred.Status = "آمن";
                        }
                    }
                    aiReport.InventoryPredictions.Add(pred);
                }

                foreach (var cp in compositeProducts)
                {
                    // Each component row for this parent carries its child product's stock and the
                    // quantity needed per unit.
                    var components = allComponents.Where(c => c.ParentProductId == cp.ProductId).ToList();
                    if (!components.Any()) continue;

                    var salesRaw = cp.InvoiceDetails
                        .Where(d => d.Invoice != null && d.Invoice.InvoiceDate >= startDate && d.Invoice.Status == "Completed" && (d.Invoice.TransactionType == "Sale" || d.Invoice.TransactionType == "Return"))
                        .Select(d => new { d.Quantity, d.Invoice.InvoiceDate })
                        .ToList();

                    decimal totalSold30 = salesRaw.Sum(x => x.Quantity);
                    double daySpan = 30;

                    var firstSale = salesRaw.OrderBy(x => x.InvoiceDate).FirstOrDefault();
                    if (firstSale != null)
                    {
                        daySpan = (DateTime.Now - (firstSale.InvoiceDate ?? DateTime.Now)).TotalDays;
                        if (daySpan < 1) daySpan = 1;
                    }

                    decimal avgDaily = totalSold30 / (decimal)daySpan;
                    // Slow composites are left out while every component is in stock. Unlike
                    // simple products, they are never reported as stagnant.
                    if (avgDaily < 0.1m && components.All(c => (c.ChildProduct?.CurrentStock ?? 0) > 0)) continue;

                    // minDays starts far above any real result, so the first in-stock component
                    // with sales always replaces it. limitingComponent ends up naming the
                    // component that runs out first.
                    decimal minDays = 999999;
                    string limitingComponent = "";
                    bool isOutOfStock = false;

                    foreach (var c in components)
                    {
                        decimal childStock = c.ChildProduct?.CurrentStock ?? 0;
                        // A zero or negative quantity is treated as 1, so the division below
                        // cannot fail.
                        decimal qtyNeeded = c.QuantityNeeded <= 0 ? 1 : c.QuantityNeeded;

                        // The first component with no stock ends the scan and becomes the named
                        // cause, even if later components are also empty.
                        if (childStock <= 0)
                        {
                            isOutOfStock = true;
                            limitingComponent = c.ChildProduct?.ProductName ?? "";
                            break;
                        }

                        // Stock divided by the quantity each unit needs gives how many units can
                        // still be built, and dividing by the daily rate turns that into days.
                        // Example: 10 in stock, 2 per unit, 1.25 per day gives 4 days; no sales
                        // give no limit.
                        decimal childDays = avgDaily > 0 ? (childStock / qtyNeeded) / avgDaily : 999999;
                        // Only a strictly smaller value replaces the current one, so on a tie the
                        // earlier component stays named.
                        if (childDays < minDays)
                        {
                            minDays = childDays;
                            limitingComponent = c.ChildProduct?.ProductName ?? "";
                        }
                    }

                    // A composite has no stock of its own in this report, so its CurrentStock is 0
                    // and its limit comes only from the components.
                    var pred = new InventoryPredictionModel
                    {
                        ProductId = cp.ProductId,
                        ProductName = cp.ProductName,
                        CategoryName = cp.Category?.CategoryName ?? "-",
                        CurrentStock = 0,
                        AvgDailySales = avgDaily
                    };

                    // Either an empty component or a computed limit of zero or less stops sales.
                    // The recommendation names the component responsible.
                    if (isOutOfStock || minDays <= 0)
                    {
                        pred.Status = "نفذت";
                        pred.DaysToRunOut = 0;
                        pred.Recommendation = $"توقف البيع! نفدت مادة ({limitingComponent})";
                        aiReport.CriticalStockCount++;
                    }
                    else
                    {
                        // The same truncation applies as for simple products. For example, 4.8
                        // days becomes 4, which is a warning.
                        pred.DaysToRunOut = (int)minDays;
                        if (minDays < 2)
                        {
                            pred.Status = "خطر";
                            pred.Recommendation = $"حرج! ({limitingComponent}) ستنفد قريباً";
                            aiReport.CriticalStockCount++;
                        }
                        else if (minDays <= 5)
                        {
                            pred.Status = "تحذير";
                            pred.Recommendation = $"انتبه لمادة ({limitingComponent})";
                            aiReport.WarningStockCount++;
                        }
                        else
                        {
                            pred.Status = "آمن";
                        }
                    }
                    aiReport.InventoryPredictions.Add(pred);
                }

                // Keep the 30 most urgent predictions that are not safe
                aiReport.InventoryPredictions = aiReport.InventoryPredictions
                    .Where(x => x.Status != "آمن")
                    .OrderBy(x => x.DaysToRunOut)
                    .Take(30)
                    .ToList();

                // The critical, warning and stagnant counters were raised for every product
                // scored, before the list was cut to 30. They can therefore exceed the number of
                // predictions returned.
                return aiReport;
            }
            catch (Exception)
            {
                // Callers receive null instead of a partly filled report and must check for it.
                return null;
            }
        }
    }
}
