/*
 * Downloads the central product catalog and merges it into the local database. It reads a key from
 * the cloud key file and sends it as a header on a GET to the pull-catalog endpoint, then
 * deserializes the reply into a SyncCatalogResponse. Inside one transaction, a first pass inserts
 * or updates products by barcode and saves, so new rows get their ProductId. A second pass then
 * rebuilds each composite product's component rows, turning cloud ids into local ids by way of
 * barcodes. Each outcome is reported to the user with a message box on the UI thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using Jaltatec.Models;
using System.Text.Json;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;

namespace Jaltatec.Services
{
    public partial class DataSyncService
    {
        /// <summary>
        /// Built once per instance from the SyncServerUrl setting, with the sync-data path
        /// appended.
        /// </summary>
        private readonly string ApiUrl = Properties.Settings.Default.SyncServerUrl + "/api/sync-data";
        public async Task PullCatalogAsync()
        {
            // Uses the same server setting as ApiUrl, but with the catalog pull path.
            string url = Properties.Settings.Default.SyncServerUrl + "/api/pull-catalog"; 
            string cloudKeyPath = AppPaths.GetCloudKeyPath();
            
            // Without the key file, a warning is shown and the method returns before any network
            // call is made.
            if (!File.Exists(cloudKeyPath)) 
            {
                MessageBox.Show("لم يتم العثور على مفتاح الربط السحابي.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); 
                return;
            }
            
            // Trim drops surrounding whitespace, such as a trailing newline from the file, so the
            // header value is exactly the stored key.
            string token = File.ReadAllText(cloudKeyPath).Trim();
            
            using (HttpClient client = new HttpClient())
            {
                // إرسال الهوية في الهيدر لأن هذا مسار عام (API) وليس Sanctum
                client.DefaultRequestHeaders.Add("Cloud-Key", token);

                // Everything from the request to the commit runs inside this try. If the request,
                // deserialization or a SaveChanges throws, the transaction is disposed without
                // Commit and its writes are rolled back.
                try
                {
                    HttpResponseMessage response = await client.GetAsync(url);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // Case-insensitive matching lets the snake_case members such as
                        // product_name bind to the JSON names. AllowReadingFromString also accepts
                        // quoted numbers, so "12.50" reads as 12.50.
                        var options = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                        };
                        var result = JsonSerializer.Deserialize<SyncCatalogResponse>(json, options); 

                        // A null result, a false success flag or a null product list ends the
                        // method quietly, with no message and no database change.
                        if (result != null && result.success && result.products != null)
                        {
                            using (OperaPosDbContext context = new OperaPosDbContext())
                            {
                                // The two lookups built next both keep the first entry per key. A
                                // barcode shared by two local rows maps to the first row loaded,
                                // and a cloud id repeated in the payload maps to its first
                                // barcode. Cloud products with a blank barcode are left out of the
                                // id map, so they can never be a component child.
                                using (var transaction = context.Database.BeginTransaction())
                                {
                                    // =========================================================
                                    // 1. نجلب المنتجات المحلية إلى الذاكرة (ToList)
                                    // ثم نفلترها لتجنب خطأ الـ Warning بخصوص NULL
                                    // =========================================================
                                    var localProductsDict = context.Products
                                        .ToList() // تحميل آمن في الذاكرة
                                        .Where(p => !string.IsNullOrWhiteSpace(p.Barcode))
                                        .GroupBy(p => p.Barcode)
                                        .Select(g => g.First())
                                        .ToDictionary(p => p.Barcode!); // آمن لأن الفلترة خارج SQL

                                    // =========================================================
                                    // 2. نجلب الخلطات هي الأخرى للذاكرة لتجنب مشاكل الـ Types
                                    // =========================================================
                                    var localComponents = context.ProductComponent.ToList(); // ToList لفك الارتباط بـ SQL

                                    // =========================================================
                                    // فهرسة آمنة تمنع التكرار
                                    // =========================================================
                                    var cloudIdToBarcodeMap = result.products
                                        .Where(p => !string.IsNullOrWhiteSpace(p.barcode))
                                        .GroupBy(p => p.id) // نجمع حسب ID كي لا يقفز البرنامج عند تكراره
                                        .Select(g => g.First()) // نأخذ الأول
                                        .ToDictionary(p => p.id, p => p.barcode!);

                                    // First pass: upsert keyed by barcode. Rows with a blank
                                    // barcode are skipped. Because new products are written back
                                    // into localProductsDict, a barcode that appears twice in the
                                    // payload yields one product, and the later row's values win.
                                    foreach (var cloudProd in result.products)
                                    {
                                        if (string.IsNullOrWhiteSpace(cloudProd.barcode)) continue;

                                        if (localProductsDict.TryGetValue(cloudProd.barcode, out var matchedLocalProduct))
                                        {
                                            // An existing product keeps its CurrentStock and
                                            // CreatedAt; only the catalog fields are overwritten.
                                            var p = matchedLocalProduct;
                                            p.ProductName = cloudProd.product_name;
                                            p.PurchasePrice = cloudProd.purchase_price;
                                            p.SalePrice = cloudProd.sale_price;
                                            // The cloud flags are integers, and only the value 1
                                            // becomes true. For example, 0 and 2 both give false.
                                            p.IsService = cloudProd.is_service == 1;
                                            p.IsComposite = cloudProd.is_composite == 1;
                                            p.IsVariableWeight = cloudProd.is_variable_weight == 1;
                                            p.IsSynced = true;

                                            p.WholesalePrice = cloudProd.wholesale_price;
                                            p.DistributorPrice = cloudProd.distributor_price;
                                            // A null base unit name falls back to a fixed default
                                            // unit name; the other large-unit fields are copied as
                                            // received, nulls included.
                                            p.BaseUnitName = cloudProd.base_unit_name ?? "قطعة";
                                            p.HasLargeUnit = cloudProd.has_large_unit == 1;
                                            p.LargeUnitName = cloudProd.large_unit_name;
                                            p.LargeUnitBarcode = cloudProd.large_unit_barcode;
                                            p.LargeUnitConversion = cloudProd.large_unit_conversion;
                                            p.LargeUnitSalePrice = cloudProd.large_unit_sale_price;
                                        }
                                        else
                                        {
                                            // A new product takes the same fields as a matched
                                            // one, and starts with no stock.
                                            var newProd = new Product
                                            {
                                                ProductName = cloudProd.product_name,
                                                Barcode = cloudProd.barcode,
                                                PurchasePrice = cloudProd.purchase_price,
                                                SalePrice = cloudProd.sale_price,
                                                IsService = cloudProd.is_service == 1,
                                                IsComposite = cloudProd.is_composite == 1,
                                                CurrentStock = 0, 
                                                IsSynced = true,
                                                IsVariableWeight = cloudProd.is_variable_weight == 1, 
                                                CreatedAt = DateTime.Now,
                                                WholesalePrice = cloudProd.wholesale_price,
                                                DistributorPrice = cloudProd.distributor_price,
                                                BaseUnitName = cloudProd.base_unit_name ?? "قطعة",
                                                HasLargeUnit = cloudProd.has_large_unit == 1,
                                                LargeUnitName = cloudProd.large_unit_name,
                                                LargeUnitBarcode = cloudProd.large_unit_barcode,
                                                LargeUnitConversion = cloudProd.large_unit_conversion,
                                                LargeUnitSalePrice = cloudProd.large_unit_sale_price
                                            };

                                            context.Products.Add(newProd);
                                            // Registering the new entity lets later duplicates and
                                            // the component pass find it by barcode.
                                            localProductsDict[cloudProd.barcode] = newProd;
                                        }
                                    }
                                    
                                    // This save has to come before the component pass, so that
                                    // newly added products have their ProductId filled in before
                                    // component rows point at them.
                                    context.SaveChanges();

                                    // Second pass: components. A product whose component list is
                                    // null or empty keeps whatever components it already has
                                    // locally.
                                    foreach (var cloudProd in result.products)
                                    {
                                        if (cloudProd.components != null && cloudProd.components.Any())
                                        {
                                            Product parentProd;
                                            
                                            // The parent is found through its barcode. A parent
                                            // without a usable barcode was never added to the
                                            // dictionary and is skipped.
                                            if (cloudProd.barcode != null && localProductsDict.ContainsKey(cloudProd.barcode))
                                            {
                                                parentProd = localProductsDict[cloudProd.barcode];

                                                // مسح المكونات القديمة (استخدام الذاكرة بدلاً من SQL)
                                                var oldComps = localComponents
                                                                .Where(c => c.ParentProductId == parentProd.ProductId)
                                                                .ToList();

                                                // The old rows come from the snapshot taken before
                                                // this sync. Products created in the first pass have
                                                // none, so for them nothing is removed.
                                                if (oldComps.Any()) 
                                                {
                                                    context.ProductComponent.RemoveRange(oldComps);
                                                }

                                                // Each cloud component names its child by cloud id.
                                                // The id maps to a barcode, and the barcode maps to
                                                // a local product, as in cloud id 7 → barcode "123"
                                                // → local ProductId 42. A child missing at either
                                                // step is dropped without notice.
                                                foreach (var cloudComp in cloudProd.components)
                                                {
                                                    if (cloudIdToBarcodeMap.TryGetValue(cloudComp.child_product_id, out string? childBarcode))
                                                    {
                                                        if (localProductsDict.TryGetValue(childBarcode, out Product? childLocalProduct))
                                                        {
                                                            var newComp = new ProductComponent
                                                            {
                                                                ParentProductId = parentProd.ProductId,
                                                                ChildProductId = childLocalProduct.ProductId,
                                                                QuantityNeeded = cloudComp.quantity_needed
                                                            };
                                                            context.ProductComponent.Add(newComp);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // This writes the component deletions and inserts. Commit
                                    // follows, so both passes become visible together or not at
                                    // all.
                                    context.SaveChanges();
                                    transaction.Commit();

                                    // The message box is marshalled to the UI dispatcher, so it is
                                    // shown on the UI thread whatever thread the awaited
                                    // continuation runs on.
                                    Application.Current.Dispatcher.Invoke(() => 
                                    { 
                                        MessageBox.Show("تم سحب قائمة المنتجات والخلطات من الكتالوج المركزي بنجاح!", "نجاح السحب", MessageBoxButton.OK, MessageBoxImage.Information); 
                                    });
                                }
                            }
                        }
                    }
                    else 
                    {
                        // For a non-success status, the response body is read and shown together
                        // with the status code, and the database is never opened.
                        string errorDetails = await response.Content.ReadAsStringAsync();
                        Application.Current.Dispatcher.Invoke(() => 
                        { 
                            MessageBox.Show($"فشل السحب. السيرفر رد بالكود: {response.StatusCode}\n{errorDetails}", "خطأ من السيرفر", MessageBoxButton.OK, MessageBoxImage.Error); 
                        });
                    }
                }
                catch (Exception ex) 
                { 
                    // Network failures, JSON errors and database exceptions all end here. Only the
                    // exception message is shown, and the error is not passed on to the caller.
                    Application.Current.Dispatcher.Invoke(() => 
                    { 
                        MessageBox.Show($"حدث خطأ داخلي أثناء السحب.\nالتفاصيل: {ex.Message}", "خطأ في الاتصال أو المعالجة", MessageBoxButton.OK, MessageBoxImage.Error); 
                    });
                }
            }
        }
    }
 
}
