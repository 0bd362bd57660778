/*
 * Builds four read-only report panels for a WPF window from a single database context: product
 * profitability, slow or unsold stock, expense shares and a rule-based profit diagnosis. The
 * constructor triggers the load, and LoadData passes the same context to each loader in turn. Each
 * loader runs its own query, shapes rows into a view model and assigns the result to one named
 * control. Account-code prefixes drive the ledger reports: codes starting with 4 count as revenue,
 * 51 as cost of goods, 55 as damage, and every other 5 code as another expense.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using System;
using System.Linq;

namespace Jaltatec.Views
{
    public partial class AdvancedReportsWindow : System.Windows.Window
    {
        public AdvancedReportsWindow()
        {
            // InitializeComponent must run first, because the loaders assign ItemsSource on
            // controls that the XAML creates.
            InitializeComponent();
            LoadData();
        }

        /// <summary>
        /// The context lives only for this call and is disposed after the last loader, so each
        /// loader must materialize its results before returning.
        /// </summary>
        private void LoadData()
        {
            using (var context = new OperaPosDbContext())
            {
                LoadProfitability(context);
                LoadDeadStock(context);
                LoadExpenses(context);
                RunSmartDiagnosis(context);
            }
        }

        private void LoadProfitability(OperaPosDbContext context)
        {
            // Grouping and summing run in the database; Revenue treats a null TotalPrice as zero.
            // Cost multiplies quantity by the product's current PurchasePrice, so past sales are
            // costed at today's price. No invoice-status filter is applied here, so every invoice
            // detail row is counted.
            var profitabilityData = context.InvoiceDetails
                .Include(d => d.Product)
                .GroupBy(d => d.ProductId)
                .Select(g => new { ProductId = g.Key, ProductName = g.First().Product.ProductName, TotalQty = g.Sum(x => x.Quantity), Revenue = g.Sum(x => x.TotalPrice ?? 0), Cost = g.Sum(x => x.Quantity * x.Product.PurchasePrice) })
                .ToList()
                .Select(x => new ProductProfitability { ProductName = x.ProductName, QtySold = x.TotalQty, TotalRevenue = x.Revenue, TotalCost = x.Cost })
                .OrderByDescending(x => x.NetProfit).Take(100).ToList();
                
            dgProfitability.ItemsSource = profitabilityData;
        }

        private void LoadDeadStock(OperaPosDbContext context)
        {
            // سلعة لم تتحرك في آخر 30 يوم
            var thirtyDaysAgo = DateTime.Now.AddDays(-30);
            
            // Loads in-stock, non-service products with all their invoice lines and invoices in
            // one query; a null IsService is treated as not a service.
            var products = context.Products
                .Include(p => p.InvoiceDetails)
                    .ThenInclude(d => d.Invoice)
                .Where(p => p.CurrentStock > 0 && (p.IsService == false || p.IsService == null))
                .ToList();
                
            var deadStockList = new System.Collections.Generic.List<DeadStockItem>();
            
            foreach (var p in products)
            {
                // Products created within the last 30 days are skipped, so new items are not
                // reported before they have had a full window to sell.
                if ((DateTime.Now - p.CreatedAt).TotalDays <= 30) continue;

                // Only lines on invoices whose Status is exactly "Completed" and whose date falls
                // inside the 30-day window are summed.
                decimal soldLastMonth = p.InvoiceDetails
                    .Where(d => d.Invoice != null && d.Invoice.Status == "Completed" && d.Invoice.InvoiceDate >= thirtyDaysAgo)
                    .Sum(d => d.Quantity);
                    
                if (soldLastMonth < 3) // معيار الركود: بيع أقل من 3 قطع خلال آخر 30 يوم
                {
                    // Finds the most recent completed sale across all history, not just the
                    // window, to show how long the item has been idle.
                    DateTime? lastSaleDate = p.InvoiceDetails
                        .Where(d => d.Invoice != null && d.Invoice.Status == "Completed")
                        .OrderByDescending(d => d.Invoice.InvoiceDate)
                        .Select(d => d.Invoice.InvoiceDate)
                        .FirstOrDefault();
                        
                    // This default never-sold text is kept unless a last sale date was found.
                    string daysStr = "لم يباع أبداً";
                    if (lastSaleDate.HasValue)
                    {
                        int days = (DateTime.Now - lastSaleDate.Value).Days;
                        daysStr = $"{days} يوم";
                    }
                    
                    // A suffix marks items that sold at least one but fewer than three in the
                    // window. For example, 2 sold with the last sale 5 days ago gives the 5-day
                    // text plus the slow-moving note.
                    if (soldLastMonth > 0) daysStr += " (بطيء الحركة)";

                    deadStockList.Add(new DeadStockItem
                    {
                        ProductName = p.ProductName,
                        CurrentStock = p.CurrentStock ?? 0,
                        UnitCost = p.PurchasePrice,
                        DaysSinceLastSale = daysStr
                    });
                }
            }
            
            // Rows are ordered by DeadStockItem's FrozenCapital value, highest first.
            dgDeadStock.ItemsSource = deadStockList
                .OrderByDescending(x => x.FrozenCapital)
                .ToList();
        }

        private void LoadExpenses(OperaPosDbContext context)
        {
            // Only positive debit lines are fetched, on accounts whose code starts with 5 but not
            // 51, so cost of goods is left out while 55 damage accounts are included.
            var allData = context.JournalEntryLines.Include(l => l.Account)
                .Where(l => l.Account != null && (l.Account.AccountCode.StartsWith("5") && !l.Account.AccountCode.StartsWith("51")) && l.Debit > 0)
                .ToList();

            // Grouping is by account name, so two accounts that share a name are merged into one
            // row.
            var expensesByAccount = allData
                .GroupBy(l => l.Account.AccountName)
                .Select(g => new { Name = g.Key, Total = g.Sum(x => x.Debit ?? 0) })
                .OrderByDescending(x => x.Total)
                .ToList();

            decimal grandTotal = expensesByAccount.Sum(x => x.Total);
            // When there are no rows the total is zero; replacing it with 1 avoids a
            // divide-by-zero.
            if (grandTotal == 0) grandTotal = 1;

            // Each share is the account total over the grand total. For example, 300 out of 1200
            // gives 25.
            var displayData = expensesByAccount.Select(x => new ExpenseItem
            {
                ExpenseName = x.Name,
                Amount = x.Total,
                Percentage = (double)(x.Total / grandTotal) * 100
            }).ToList();

            itemsExpenses.ItemsSource = displayData;
        }

        private void RunSmartDiagnosis(OperaPosDbContext context)
        {
            // جلب أرصدة الحسابات مجمعة حسب رمز الحساب من قاعدة البيانات
            var allData = context.JournalEntryLines.Include(l => l.Account)
                .Where(l => l.Account != null)
                .GroupBy(l => l.Account.AccountCode)
                .Select(g => new { Code = g.Key, NetBalance = g.Sum(x => (x.Credit ?? 0) - (x.Debit ?? 0)) })
                .ToList();

            decimal totalRevenue = allData.Where(a => a.Code.StartsWith("4")).Sum(a => a.NetBalance);
            decimal totalCost = allData.Where(a => a.Code.StartsWith("51")).Sum(a => -a.NetBalance);
            decimal damage = allData.Where(a => a.Code.StartsWith("55")).Sum(a => -a.NetBalance);
            // otherExpenses leaves out 55 damage so it can be diagnosed separately; the two are
            // added back together for the operating total.
            decimal otherExpenses = allData.Where(a => a.Code.StartsWith("5") && !a.Code.StartsWith("51") && !a.Code.StartsWith("55")).Sum(a => -a.NetBalance);
            decimal totalOperatingExpenses = otherExpenses + damage;
            decimal grossProfit = totalRevenue - totalCost;
            decimal netProfit = grossProfit - totalOperatingExpenses;

            // A net profit of exactly zero takes the deficit branch and shows a zero amount.
            if (netProfit > 0)
            {
                txtStatusTitle.Text = "أنت تحقق أرباحاً 🟢";
                txtStatusTitle.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 81));
                txtStatusDesc.Text = $"صافي الربح ممتاز ({App.CurrencySymbol} {netProfit:N0}). استمر في العمل الجيد!";
            }
            else
            {
                txtStatusTitle.Text = "تنبيه: عجز مالي 🔴";
                txtStatusTitle.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 68, 68));
                txtStatusDesc.Text = $"يوجد عجز صافي بقيمة ({App.CurrencySymbol} {Math.Abs(netProfit):N0}). اقرأ التشخيص لمعرفة السبب الدقيق.";
            }

            var diagnosisList = new System.Collections.Generic.List<DiagnosisResult>();

            // Returning early here also prevents division by zero in the percentage checks below.
            if (totalRevenue == 0)
            {
                diagnosisList.Add(new DiagnosisResult { Title = "لا توجد مبيعات كافية", Message = "لم يتم تسجيل أي مبيعات بعد. النظام يحتاج لبيانات مبيعات لإجراء تحليل دقيق.", Color = "#AAA", Icon = "\uE7BA" });
                lstDiagnosis.ItemsSource = diagnosisList;
                return;
            }

            // 1. تحليل هامش الربح الإجمالي
            decimal costPercentage = (totalCost / totalRevenue) * 100;
            // For example, revenue 10000 and cost 8000 gives 80, which triggers the high-cost
            // entry. A value of 60 falls between the bands and adds nothing.
            if (costPercentage > 75)
            {
                diagnosisList.Add(new DiagnosisResult
                {
                    Title = "تكلفة بضاعة مرتفعة",
                    Message = $"تكلفة البضاعة تلتهم {costPercentage:N1}% من المبيعات، مما يترك هامش ربح إجمالي ضعيف.\nالنصيحة: يجب مراجعة تسعير المنتجات أو التفاوض مع الموردين.",
                    Color = "#FF4444",
                    Icon = "\uE80D"
                });
            }
            else if (costPercentage < 40 && costPercentage > 0)
            {
                diagnosisList.Add(new DiagnosisResult
                {
                    Title = "هامش ربح إجمالي ممتاز",
                    Message = $"تكلفة البضاعة تشكل {costPercentage:N1}% فقط من مبيعاتك. استراتيجية التسعير الخاصة بك قوية جداً.",
                    Color = "#00C851",
                    Icon = "\uE73E"
                });
            }

            // 2. تحليل المصروفات التشغيلية
            decimal opPercentage = (otherExpenses / totalRevenue) * 100;
            
            // This check uses otherExpenses only; damage is judged separately below.
            if (opPercentage > 30)
            {
                diagnosisList.Add(new DiagnosisResult
                {
                    Title = "مصروفات تشغيلية عالية",
                    Message = $"نفقاتك العادية (رواتب، إيجار، إلخ) تمثل {opPercentage:N1}% من مبيعاتك.\nالنصيحة: راجع تبويب (توزيع المصروفات) لتقليص النفقات الإدارية.",
                    Color = "#FFBB33",
                    Icon = "\uE90D"
                });
            }

            // 3. تحليل التوالف
            if (damage > 0)
            {
                decimal damagePercentage = (damage / totalRevenue) * 100;
                // Damage above 3% of revenue is flagged as serious. For example, 400 against 10000
                // revenue is 4%.
                if (damagePercentage > 3)
                {
                    diagnosisList.Add(new DiagnosisResult
                    {
                        Title = "نزيف بسبب التوالف/الجرد",
                        Message = $"تم تسجيل خسائر استثنائية (توالف وفروقات جرد) بقيمة {damage:N2}. وهي تمثل {damagePercentage:N1}% من المبيعات وتؤثر بشدة على صافي أرباحك.\nالنصيحة: راقب صلاحيات المخزون وعزز الرقابة على عهدة الموظفين.",
                        Color = "#FF4444",
                        Icon = "\uE7BA"
                    });
                }
                else
                {
                    diagnosisList.Add(new DiagnosisResult
                    {
                        Title = "توالف قيد السيطرة",
                        Message = $"يوجد توالف بقيمة {damage:N2} ولكنها تمثل نسبة طبيعية ولا تشكل خطراً كبيراً على الأرباح.",
                        Color = "#00AAFF",
                        Icon = "\uE9CE"
                    });
                }
            }

            // 4. استنتاج عام
            if (netProfit < 0)
            {
                string conclusion = "";
                // The checks run in order and the first match wins: damage first, then other
                // expenses against gross profit, then a cost share of at least 85%. If none match,
                // no conclusion entry is added.
                if (damage > otherExpenses && damage > grossProfit)
                {
                    conclusion = "السبب الرئيسي لهذه الخسارة هو الارتفاع الكبير في قيمة التوالف وعجز المخزون.";
                }
                else if (otherExpenses > grossProfit)
                {
                    conclusion = "السبب الرئيسي لهذه الخسارة هو أن المصروفات التشغيلية أعلى بكثير من الأرباح المحققة من البيع.";
                }
                else if (costPercentage >= 85)
                {
                    conclusion = "السبب الرئيسي لهذه الخسارة هو التسعير الخاطئ، البضاعة تُباع تقريباً بسعر تكلفتها!";
                }

                if (!string.IsNullOrEmpty(conclusion))
                {
                    diagnosisList.Add(new DiagnosisResult
                    {
                        Title = "الخلاصة: سبب العجز",
                        Message = conclusion,
                        Color = "#FF4444",
                        Icon = "\uE711"
                    });
                }
            }

            // The all-clear entry appears only when nothing else was added and there is a profit.
            // A loss with no matching rule leaves the list empty.
            if (diagnosisList.Count == 0 && netProfit > 0)
            {
                 diagnosisList.Add(new DiagnosisResult { Title = "الأداء المالي مثالي", Message = "المؤشرات المالية سليمة تماماً. المصروفات والتكاليف ضمن الحدود الآمنة.", Color = "#00C851", Icon = "\uE73E" });
            }

            lstDiagnosis.ItemsSource = diagnosisList;
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
