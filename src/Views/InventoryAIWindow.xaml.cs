/*
 * Builds a stock-outlook table for a window: it loads products, their categories and their invoice
 * lines, estimates each product's average daily sales over the last 30 days, and labels each one
 * out of stock, danger, warning, stagnant or safe, with a recommendation. AnalyzeInventory splits
 * products into simple and composite sets. Simple products go to AnalyzeSingleProduct, which uses
 * their own stock. Composite products are judged by how long their scarcest ingredient lasts. Both
 * paths share CalculateActiveDays as the divisor for the sales rate. The sorted results fill the
 * grid and three counter text blocks, and run again on each refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class InventoryAIWindow : Window
    {
        /// <summary>
        /// The analysis runs synchronously in the constructor, so the window shows filled data only
        /// once all queries and calculations have finished.
        /// </summary>
        public InventoryAIWindow()
        {
            InitializeComponent();
            AnalyzeInventory(); // تشغيل التحليل عند فتح النافذة
        }

        /// <summary>
        /// Loads everything into memory inside one database context, then builds one prediction per
        /// product. Any failure ends in a message box and leaves the grid and counters unchanged.
        /// </summary>
        private void AnalyzeInventory()
        {
            try
            {
                // Every query is materialised with ToList before the context is disposed, so all
                // later LINQ runs on in-memory lists.
                using (var context = new OperaPosDbContext())
                {
                    // 1. إعداد التواريخ (آخر 30 يوم)
                    DateTime today = DateTime.Now;
                    // startDate and periodDays describe the same 30-day window; periodDays is also
                    // the default divisor in CalculateActiveDays.
                    DateTime startDate = today.AddDays(-30);
                    int periodDays = 30;

                    // 2. جلب مكونات المنتجات المركبة
                    var allComponents = context.ProductComponent
                        .Include(c => c.ChildProduct)
                        .ToList();

                    // A product counts as composite if any component row names it as parent, even
                    // when its IsComposite flag is not set. The simple-product query excludes
                    // these IDs so that no product is analysed twice.
                    var compositeProductIds = allComponents
                        .Select(c => c.ParentProductId)
                        .Distinct()
                        .ToList();

                    // 3. جلب المنتجات العادية
                    var simpleProducts = context.Products
                        .Include(p => p.Category)
                        .Include(p => p.InvoiceDetails).ThenInclude(d => d.Invoice)
                        .Where(p => (p.IsService == false || p.IsService == null) && p.IsComposite != true && !compositeProductIds.Contains(p.ProductId))
                        .ToList();

                    // 4. جلب المنتجات المركبة
                    var compositeProducts = context.Products
                        .Include(p => p.Category)
                        .Include(p => p.InvoiceDetails).ThenInclude(d => d.Invoice)
                        .Where(p => p.IsComposite == true || compositeProductIds.Contains(p.ProductId))
                        .ToList();

                    var predictions = new List<InventoryPredictionModel>();

                    // ============================================================
                    // 5. معالجة المنتجات العادية
                    // ============================================================
                    foreach (var p in simpleProducts)
                    {
                        // A null stock is passed as 0, which puts the product straight into the
                        // out-of-stock branch.
                        predictions.Add(AnalyzeSingleProduct(p, p.CurrentStock ?? 0, startDate, periodDays, today));
                    }

                    // ============================================================
                    // 6. معالجة المنتجات المركبة
                    // ============================================================
                    foreach (var compProd in compositeProducts)
                    {
                        // The recipe is filtered from the component list already in memory, so
                        // this step sends no further query per product.
                        var recipe = allComponents.Where(c => c.ParentProductId == compProd.ProductId).ToList();

                        if (!recipe.Any())
                        {
                            // A product flagged composite but with no component rows is judged
                            // like a simple product, using its own stock.
                            predictions.Add(AnalyzeSingleProduct(compProd, compProd.CurrentStock ?? 0, startDate, periodDays, today));
                            continue;
                        }

                        // Only completed sales and returns on or after the window start count,
                        // the same filter the simple path uses.
                        var mySales = compProd.InvoiceDetails
                            .Where(d => d.Invoice != null && d.Invoice.InvoiceDate >= startDate && d.Invoice.Status == "Completed" && (d.Invoice.TransactionType == "Sale" || d.Invoice.TransactionType == "Return"))
                            .Select(d => new { Quantity = d.Quantity, InvoiceDate = d.Invoice?.InvoiceDate })
                            .ToList();

                        decimal totalSoldQuantity = mySales.Sum(x => x.Quantity);
                        double activeDays = CalculateActiveDays(mySales, compProd.CreatedAt, today, periodDays);

                        // activeDays is never below 1, as CalculateActiveDays clamps it or returns
                        // the full 30, so this division cannot be by zero.
                        decimal avgDailySales = totalSoldQuantity / (decimal)activeDays;

                        // Below 0.1 per day, fewer than 3 sales in 30 days: slow-moving unless
                        // created within the last 30 days, if every ingredient is in stock; else
                        // the recipe loop below marks it out. 999 stands for "no run-out expected".
                        if (avgDailySales < 0.1m && recipe.All(c => (c.ChildProduct?.CurrentStock ?? 0) > 0))
                        {
                            // A product whose creation time is at most 30 days before now is
                            // labelled safe instead of stagnant.
                            bool isNewComposite = (today - compProd.CreatedAt).TotalDays <= 30;
                            predictions.Add(new InventoryPredictionModel
                            {
                                ProductId = compProd.ProductId,
                                ProductName = compProd.ProductName,
                                CategoryName = compProd.Category?.CategoryName ?? "-",
                                CurrentStock = 0,
                                AvgDailySales = avgDailySales,
                                DaysToRunOut = 999,
                                Status = isNewComposite ? "آمن" : "راكد",
                                Recommendation = isNewComposite ? "منتج مركب جديد" : "منتج مركب لا يباع"
                            });
                            continue;
                        }

                        // 999999 means no ingredient has limited the outlook yet. It stays at that
                        // value only if the recipe loop never sets it.
                        decimal minPossibleDays = 999999;
                        string constraintName = "";
                        bool composeFailed = false;

                        foreach (var comp in recipe)
                        {
                            decimal raw = comp.ChildProduct?.CurrentStock ?? 0;
                            // A zero or negative quantity needed is treated as 1, so the division
                            // below stays finite.
                            decimal need = comp.QuantityNeeded > 0 ? comp.QuantityNeeded : 1;

                            // One ingredient with no stock stops the whole product. The loop
                            // breaks and names that ingredient in the recommendation.
                            if (raw <= 0)
                            {
                                composeFailed = true;
                                constraintName = comp.ChildProduct?.ProductName ?? "مكون مجهول";
                                break;
                            }

                            // Days this component lasts at the current sales rate; e.g. 50 in
                            // stock, 2 per unit, 5 sold per day gives 5 days, and no sales give
                            // no limit. The smallest across the recipe sets the outlook.
                            decimal daysFromThisComp = avgDailySales > 0 ? (raw / need) / avgDailySales : 999999;

                            if (daysFromThisComp < minPossibleDays)
                            {
                                minPossibleDays = daysFromThisComp;
                                constraintName = comp.ChildProduct?.ProductName ?? "مكون مجهول";
                            }
                        }

                        // CurrentStock is shown as 0 for composites, because their outlook comes
                        // from ingredient stock, not from a stock figure of their own.
                        var compPrediction = new InventoryPredictionModel
                        {
                            ProductId = compProd.ProductId,
                            ProductName = compProd.ProductName,
                            CategoryName = compProd.Category?.CategoryName ?? "-",
                            CurrentStock = 0,
                            AvgDailySales = avgDailySales
                        };

                        if (composeFailed || minPossibleDays <= 0)
                        {
                            compPrediction.Status = "نفذت";
                            compPrediction.DaysToRunOut = 0;
                            compPrediction.Recommendation = $"توقف البيع! نفدت مادة ({constraintName})";
                        }
                        else
                        {
                            // The day count is truncated, so 1.9 days becomes 1. The status
                            // thresholds below use the untruncated minPossibleDays.
                            compPrediction.DaysToRunOut = (int)minPossibleDays;
                            if (minPossibleDays < 2)
                            {
                                compPrediction.Status = "خطر";
                                compPrediction.Recommendation = $"حرج! ({constraintName}) ستنفد قريباً";
                            }
                            else if (minPossibleDays <= 5)
                            {
                                compPrediction.Status = "تحذير";
                                compPrediction.Recommendation = $"انتبه لمادة ({constraintName})";
                            }
                            else
                            {
                                compPrediction.Status = "آمن";
                                compPrediction.Recommendation = "المكونات الأولية تكفي";
                            }
                        }

                        predictions.Add(compPrediction);
                    }

                    // Ranks out of stock first, then danger, warning, stagnant and all others.
                    // OrderBy is stable, so within a rank simple products keep their place ahead
                    // of composites.
                    var sorted = predictions.OrderBy(x =>
                        x.Status == "نفذت" ? 0 :
                        x.Status == "خطر" ? 1 :
                        x.Status == "تحذير" ? 2 :
                        x.Status == "راكد" ? 3 : 4
                    ).ToList();

                    dgInventory.ItemsSource = sorted;

                    // The critical counter combines danger and out-of-stock items.
                    txtCriticalCount.Text = predictions.Count(x => x.Status == "خطر" || x.Status == "نفذت").ToString();
                    txtWarningCount.Text = predictions.Count(x => x.Status == "تحذير").ToString();
                    txtStagnantCount.Text = predictions.Count(x => x.Status == "راكد").ToString();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a database failure, is shown only as its message text.
                MessageBox.Show("حدث خطأ أثناء التحليل: " + ex.Message);
            }
        }

        /// <summary>
        /// Judges one product by its own stock. Sale and Return lines on completed invoices since
        /// startDate are summed as stored and divided by the active days. The stock check comes
        /// before the rate check, so an unsold product with no stock is out of stock, not stagnant.
        /// </summary>
        private InventoryPredictionModel AnalyzeSingleProduct(Product p, decimal currentStock, DateTime startDate, int periodDays, DateTime today)
        {
            var mySales = p.InvoiceDetails
                .Where(d => d.Invoice != null && d.Invoice.InvoiceDate >= startDate && d.Invoice.Status == "Completed" && (d.Invoice.TransactionType == "Sale" || d.Invoice.TransactionType == "Return"))
                .Select(d => new { Quantity = d.Quantity, InvoiceDate = d.Invoice?.InvoiceDate })
                .ToList();

            decimal totalSoldQuantity = mySales.Sum(x => x.Quantity);

            double daysPassed = CalculateActiveDays(mySales, p.CreatedAt, today, periodDays);

            // Example: 25 units whose first sale in the window was 12.5 days ago give 2 per day.
            decimal avgDaily = totalSoldQuantity / (decimal)daysPassed;

            var pred = new InventoryPredictionModel
            {
                ProductId = p.ProductId,
                ProductName = p.ProductName,
                CategoryName = p.Category?.CategoryName ?? "-",
                CurrentStock = currentStock,
                AvgDailySales = avgDaily
            };

            if (pred.CurrentStock <= 0)
            {
                pred.Status = "نفذت";
                pred.DaysToRunOut = 0;
                pred.Recommendation = "اطلب كمية فوراً!";
            }
            else if (avgDaily < 0.1m)
            {
                // The new-product allowance is the same 30-day rule as for composites.
                bool isNewProduct = (today - p.CreatedAt).TotalDays <= 30;
                pred.DaysToRunOut = 999;
                pred.Status = isNewProduct ? "آمن" : "راكد";
                pred.Recommendation = isNewProduct ? "منتج جديد، يحتاج وقت" : "حاول عمل خصم للتخلص منه";
            }
            else
            {
                // Truncated toward zero. For example, stock 9 at 2 per day gives 4.5, stored as 4,
                // which is a warning.
                pred.DaysToRunOut = (int)(pred.CurrentStock / avgDaily);

                if (pred.DaysToRunOut < 2)
                {
                    pred.Status = "خطر";
                    // The order size is about ten days of sales; at 2 per day that is 20 units.
                    // The warning branch uses fourteen days, which is 28 units.
                    pred.Recommendation = $"حرج جداً! اطلب {(int)(avgDaily * 10)} قطعة";
                }
                else if (pred.DaysToRunOut <= 5)
                {
                    pred.Status = "تحذير";
                    pred.Recommendation = $"سينفذ قريباً، اطلب {(int)(avgDaily * 14)} قطعة";
                }
                else
                {
                    pred.Status = "آمن";
                    pred.Recommendation = "المخزون جيد";
                }
            }
            return pred;
        }

        /// <summary>
        /// Returns the number of days to divide sales by. It takes the anonymous sales lists from
        /// both callers as dynamic. With at least one sale, it uses the time since the earliest
        /// sale in the window, at least 1 day. Without sales, it uses the product's age if that is
        /// under periodDays, otherwise periodDays.
        /// </summary>
        private double CalculateActiveDays(dynamic salesHistory, DateTime createdAt, DateTime today, int periodDays)
        {
            double days = periodDays;
            var firstSaleObj = ((IEnumerable<dynamic>)salesHistory)
                .OrderBy(x => x.InvoiceDate)
                .FirstOrDefault();

            if (firstSaleObj != null)
            {
                // Example: an earliest sale 12.5 days ago gives 12.5; a sale a few hours ago is
                // raised to 1.
                days = (today - (DateTime)(firstSaleObj.InvoiceDate ?? today)).TotalDays;
                if (days < 1) days = 1;
            }
            else
            {
                var age = today - createdAt;
                // إذا تم إنشاء المنتج قبل أقل من 30 يوم، نحسب الأيام فقط من تاريخ الإنشاء إلى اليوم
                if (age.TotalDays < periodDays)
                {
                    // Example: a product created 10 days ago with no sales gives 10. One created
                    // 40 days ago keeps the default of 30.
                    days = age.TotalDays;
                    if (days < 1) days = 1;
                }
            }
            return days;
        } 
        // =========================================================
        // زر التحديث
        // =========================================================
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Runs the whole analysis again with a fresh context and a new current time.
            AnalyzeInventory();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes only this window.
            this.Close();
        }
    }
}
