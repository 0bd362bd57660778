/*
 * Imports and exports products and recipe components as comma-separated files. Each import runs in
 * two steps: a select handler parses the file into a preview list and tags every row with a status
 * and an error flag, then a confirm handler writes only the rows without errors, inside one
 * database transaction. The two preview lists are the state these handlers share, so confirming
 * depends on an earlier selection; a successful confirm clears its list and disables its button.
 * The template and export buttons write the same column layouts the importers read, so an exported
 * file can be imported again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class ImportExportView : UserControl
    {
        /// <summary>
        /// Holds the rows from the last product file selection, including rows with errors.
        /// BtnConfirmImport_Click uses only the rows whose IsError is false.
        /// </summary>
        private List<ImportedProductModel> _previewList = new List<ImportedProductModel>();
        /// <summary>
        /// Holds the rows from the last recipe file selection, used by BtnConfirmRecipeImport_Click
        /// in the same way as the product preview list.
        /// </summary>
        private List<ImportedRecipeModel> _recipePreviewList = new List<ImportedRecipeModel>();

        public ImportExportView()
        {
            InitializeComponent();
        }

        private void BtnDownloadTemplate_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog { Filter = "CSV (Comma delimited)|*.csv", FileName = "JaltaTec_Products_Template.csv", Title = "حفظ قالب المنتجات" };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // The column order here must match the index positions read by
                    // BtnSelectFile_Click (0 for barcode through 14 for large-unit sale price) and
                    // the header written by BtnExportData_Click; changing one means changing all
                    // three.
                    string header = "الباركود,اسم_المنتج,التصنيف,سعر_التكلفة,سعر_البيع,الرصيد_الحالي,النوع,الوحدة_الأساسية,سعر_الجملة,سعر_الموزع,يملك_وحدة_كبرى(1أو0),اسم_الوحدة_الكبرى,باركود_الوحدة_الكبرى,معامل_التحويل,سعر_بيع_الوحدة_الكبرى\n";
                    string sample = "123456789,قهوة اسبريسو,مشروبات,10.0,15.0,100,منتج عادي,قطعة,14.0,13.0,1,كرتونة,987654321000,24,300.0\n";

                    // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
                    // detect UTF-8 and show the Arabic header correctly.
                    File.WriteAllText(sfd.FileName, header + sample, new UTF8Encoding(true));
                    MessageBox.Show("تم تحميل قالب المنتجات بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void BtnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "CSV Files|*.csv", Title = "اختر ملف المنتجات" };
            if (ofd.ShowDialog() == true)
            {
                try
                {
                    _previewList.Clear();
                    string[] lines = File.ReadAllLines(ofd.FileName, Encoding.UTF8);
                    using (var db = new OperaPosDbContext())
                    {
                        // Loads every product once, keyed by barcode, so each row can be sorted
                        // into new, changed or unchanged without a query per row. ToDictionary
                        // throws if two stored products share a barcode, and the catch below shows
                        // that as a message.
                        var existingProducts = db.Products.Include(p => p.Category).ToDictionary(p => p.Barcode, p => p);

                        // Starts at 1 to skip the header row, so a file with only a header
                        // produces an empty preview and leaves the confirm button disabled.
                        for (int i = 1; i < lines.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(lines[i])) continue;

                            // A plain split with no quote handling, so a field must not contain a
                            // comma. Quote characters are stripped only from the name and the
                            // category.
                            string[] columns = lines[i].Split(',');
                            var importedItem = new ImportedProductModel();

                            // Only the first six columns (through stock) are required. Later
                            // columns are optional: missing ones get defaults or stay unset.
                            if (columns.Length >= 6)
                            {
                                importedItem.Barcode = columns[0].Trim();
                                importedItem.Name = columns[1].Trim().Replace("\"", "");
                                importedItem.CategoryName = columns[2].Trim().Replace("\"", "");
                                // A blank category becomes the same default name that the
                                // comparison below and the export use for products without a
                                // category.
                                if (string.IsNullOrWhiteSpace(importedItem.CategoryName)) importedItem.CategoryName = "عام";

                                // When parsing fails the value stays 0, so a non-numeric cost,
                                // price or stock is imported as 0 rather than flagged. Parsing
                                // uses the current culture, so the decimal separator must match
                                // the machine settings.
                                decimal.TryParse(columns[3].Trim(), out decimal cost); importedItem.Cost = cost;
                                decimal.TryParse(columns[4].Trim(), out decimal price); importedItem.Price = price;
                                decimal.TryParse(columns[5].Trim(), out decimal stock); importedItem.Stock = stock;
                                // A blank but present type column is kept as blank text. The
                                // default applies only when the column is missing. The base unit
                                // on the next line treats a blank value as missing.
                                importedItem.ProductType = columns.Length >= 7 ? columns[6].Trim() : "منتج عادي";
                                importedItem.BaseUnitName = columns.Length > 7 && !string.IsNullOrWhiteSpace(columns[7]) ? columns[7].Trim() : "قطعة";
                                // Wholesale, distributor, conversion and large-unit price are
                                // assigned only when the column exists and parses; otherwise they
                                // keep the model's initial value.
                                if (columns.Length > 8 && decimal.TryParse(columns[8].Trim(), out decimal ws)) importedItem.WholesalePrice = ws;
                                if (columns.Length > 9 && decimal.TryParse(columns[9].Trim(), out decimal dp)) importedItem.DistributorPrice = dp;
                                // The large-unit flag is true only for "1", for "true" in any
                                // letter case, or for the Arabic word for yes; anything else,
                                // including blank, gives false.
                                importedItem.HasLargeUnit = columns.Length > 10 && (columns[10].Trim() == "1" || columns[10].Trim().ToLower() == "true" || columns[10].Trim() == "نعم");
                                importedItem.LargeUnitName = columns.Length > 11 && !string.IsNullOrWhiteSpace(columns[11]) ? columns[11].Trim() : null;
                                importedItem.LargeUnitBarcode = columns.Length > 12 && !string.IsNullOrWhiteSpace(columns[12]) ? columns[12].Trim() : null;
                                if (columns.Length > 13 && decimal.TryParse(columns[13].Trim(), out decimal lconv)) importedItem.LargeUnitConversion = lconv;
                                if (columns.Length > 14 && decimal.TryParse(columns[14].Trim(), out decimal lprice)) importedItem.LargeUnitSalePrice = lprice;

                                // A row with a missing barcode or name stays visible in the
                                // preview but is skipped by the confirm step.
                                if (string.IsNullOrEmpty(importedItem.Barcode) || string.IsNullOrEmpty(importedItem.Name))
                                {
                                    importedItem.Status = "خطأ: بيانات مفقودة"; importedItem.IsError = true;
                                }
                                else
                                {
                                    if (existingProducts.TryGetValue(importedItem.Barcode, out var existing))
                                    {
                                        string currentCat = existing.Category?.CategoryName ?? "عام";
                                        // Compares name, cost, sale price, category, wholesale
                                        // price, large-unit flag and large-unit sale price. A row
                                        // that differs only in other columns still gets the
                                        // no-change status. The confirm step writes every field
                                        // whatever the status says.
                                        if (existing.ProductName == importedItem.Name && 
                                            existing.PurchasePrice == importedItem.Cost && 
                                            existing.SalePrice == importedItem.Price &&
                                            currentCat == importedItem.CategoryName &&
                                            existing.WholesalePrice == importedItem.WholesalePrice &&
                                            existing.HasLargeUnit == importedItem.HasLargeUnit &&
                                            existing.LargeUnitSalePrice == importedItem.LargeUnitSalePrice)
                                        {
                                            importedItem.Status = "مطابق (لا يوجد تغيير) ✔️";
                                            importedItem.IsError = false;
                                        }
                                        else 
                                        { 
                                            importedItem.Status = "تحديث بيانات 🔄"; 
                                            importedItem.IsError = false; 
                                        }
                                    }
                                    else { importedItem.Status = "منتج جديد 🆕"; importedItem.IsError = false; }
                                }
                            }
                            else { importedItem.Status = "خطأ في التنسيق"; importedItem.IsError = true; }
                            // Each non-blank line adds exactly one preview row, errors included,
                            // so the grid mirrors the file.
                            _previewList.Add(importedItem);
                        }
                    }
                    // The same list instance is reused and List raises no change notifications, so
                    // setting null first forces the grid to rebind.
                    dgPreview.ItemsSource = null; dgPreview.ItemsSource = _previewList;
                    int validCount = _previewList.Count(p => !p.IsError);
                    txtPreviewStats.Text = $"جاهزة للاستيراد والتحديث: {validCount} | أخطاء: {_previewList.Count - validCount}";
                    // Confirm is enabled only when at least one row has no error.
                    btnConfirmImport.IsEnabled = validCount > 0;
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Every write below shares one transaction: any exception rolls back categories, products
        /// and the journal together, so nothing is half-imported.
        /// </summary>
        private void BtnConfirmImport_Click(object sender, RoutedEventArgs e)
        {
            var validItems = _previewList.Where(p => !p.IsError).ToList();
            if (!validItems.Any()) return;

            using (var db = new OperaPosDbContext())
            {
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        decimal totalOpeningBalanceValue = 0;
                        int newCount = 0;
                        int updateCount = 0;

                        // Categories are matched by exact name. Names created during this import
                        // are added to the dictionary, so later rows with the same name reuse that
                        // id.
                        var existingCategories = db.Categories.ToDictionary(c => c.CategoryName, c => c.CategoryId);

                        foreach (var item in validItems)
                        {
                            if (!existingCategories.TryGetValue(item.CategoryName, out int catId))
                            {
                                var newCat = new Category { CategoryName = item.CategoryName };
                                // Saves at once to get the generated CategoryId. This is still
                                // inside the transaction, so a later failure also removes the
                                // category.
                                db.Categories.Add(newCat); db.SaveChanges();
                                catId = newCat.CategoryId; existingCategories.Add(item.CategoryName, catId);
                            }

                            bool isService = item.ProductType == "خدمة";
                            bool isRecipe = item.ProductType == "خلطة";
                            // Service and recipe rows never carry stock: a recipe row with stock
                            // 50 gets 0. Types are matched as exact text, and any other value is
                            // treated as an ordinary product.
                            decimal stockToSet = (isService || isRecipe) ? 0 : item.Stock;
                            // Queries the database for each row, since the preview dictionary
                            // belonged to the earlier, already disposed context.
                            var existingProduct = db.Products.FirstOrDefault(p => p.Barcode == item.Barcode);

                            // The update path leaves CurrentStock untouched and adds nothing to
                            // the opening balance, so the stock column only affects products
                            // created here.
                            if (existingProduct != null)
                            {
                                existingProduct.ProductName = item.Name;
                                existingProduct.CategoryId = catId;
                                existingProduct.PurchasePrice = item.Cost;
                                existingProduct.SalePrice = item.Price;
                                existingProduct.IsService = isService;
                                existingProduct.IsComposite = isRecipe;
                                existingProduct.BaseUnitName = item.BaseUnitName;
                                existingProduct.WholesalePrice = item.WholesalePrice;
                                existingProduct.DistributorPrice = item.DistributorPrice;
                                existingProduct.HasLargeUnit = item.HasLargeUnit;
                                existingProduct.LargeUnitName = item.LargeUnitName;
                                existingProduct.LargeUnitBarcode = item.LargeUnitBarcode;
                                existingProduct.LargeUnitConversion = item.LargeUnitConversion;
                                existingProduct.LargeUnitSalePrice = item.LargeUnitSalePrice;
                                updateCount++;
                            }
                            else
                            {
                                db.Products.Add(new Product
                                {
                                    Barcode = item.Barcode, ProductName = item.Name, CategoryId = catId,
                                    PurchasePrice = item.Cost, SalePrice = item.Price, CurrentStock = stockToSet,
                                    IsService = isService, IsComposite = isRecipe, BaseUnitName = item.BaseUnitName,
                                    WholesalePrice = item.WholesalePrice, DistributorPrice = item.DistributorPrice,
                                    HasLargeUnit = item.HasLargeUnit, LargeUnitName = item.LargeUnitName,
                                    LargeUnitBarcode = item.LargeUnitBarcode, LargeUnitConversion = item.LargeUnitConversion,
                                    LargeUnitSalePrice = item.LargeUnitSalePrice
                                });
                                newCount++;
                                // The opening value adds up stock times cost for each new product
                                // that has stock, for example 100 × 10.0 adds 1000. A new product
                                // with cost 0 adds nothing.
                                if (stockToSet > 0) totalOpeningBalanceValue += (stockToSet * item.Cost);
                            }
                        }
                        // Saves the products before the journal entry, so a failure here never
                        // leaves a journal without its products.
                        db.SaveChanges();

                        // A journal entry is made only when some new product added value. Updates
                        // alone never post one.
                        if (totalOpeningBalanceValue > 0)
                        {
                            var invAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "1150");
                            // The debit side is the account with code 1150. The credit side is the
                            // account with code 3110, or else the first account whose code starts
                            // with 3. If either account is missing, the journal is skipped but the
                            // products are still committed.
                            var equityAcc = db.Accounts.FirstOrDefault(a => a.AccountCode == "3110") ?? db.Accounts.FirstOrDefault(a => a.AccountCode.StartsWith("3"));
                            if (invAcc != null && equityAcc != null)
                            {
                                var entry = new JournalEntry { EntryDate = DateTime.Now, Description = "رصيد افتتاحي للمنتجات المستوردة", ReferenceType = "Import_Balance" };
                                // The entry is saved first so its generated EntryId is available
                                // for the two lines.
                                db.JournalEntries.Add(entry); db.SaveChanges();
                                // The two lines use the same amount on opposite sides, so the
                                // entry balances.
                                db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = invAcc.AccountId, Debit = totalOpeningBalanceValue, Credit = 0 });
                                db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = equityAcc.AccountId, Debit = 0, Credit = totalOpeningBalanceValue });
                                db.SaveChanges();
                            }
                        }
                        transaction.Commit();
                        MessageBox.Show($"تم الاستيراد بنجاح!\nجديد: {newCount} | محدث: {updateCount}", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Clears the preview after the commit so the same rows can't be confirmed
                        // twice.
                        _previewList.Clear(); dgPreview.ItemsSource = null; btnConfirmImport.IsEnabled = false; txtPreviewStats.Text = "";
                    }
                    catch (Exception ex) { transaction.Rollback(); MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
                }
            }
        }

        private void BtnDownloadRecipeTemplate_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "JaltaTec_Recipes_Template.csv", Title = "حفظ قالب الخلطات" };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // Each row links one parent product to one raw-material product with the
                    // quantity of the material needed per unit of the parent. The sample shows
                    // that fractional quantities are allowed.
                    string header = "باركود_المنتج_المركب,باركود_المادة_الخام,الكمية_المطلوبة\n";
                    string sample = "123456789,987654321,0.015\n";
                    File.WriteAllText(sfd.FileName, header + sample, new UTF8Encoding(true));
                    MessageBox.Show("تم تحميل القالب. املأه بالكميات التي يحتاجها المنتج المركب من مواده الخام.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void BtnSelectRecipeFile_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "CSV|*.csv", Title = "اختر ملف الخلطات" };
            if (ofd.ShowDialog() == true)
            {
                try
                {
                    _recipePreviewList.Clear();
                    string[] lines = File.ReadAllLines(ofd.FileName, Encoding.UTF8);
                    using (var db = new OperaPosDbContext())
                    {
                        // Only existence checks are needed here, so a set of barcodes is enough.
                        var storedBarcodes = db.Products.Select(p => p.Barcode).ToHashSet();

                        for (int i = 1; i < lines.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(lines[i])) continue;
                            string[] columns = lines[i].Split(',');
                            var parsedItem = new ImportedRecipeModel();

                            if (columns.Length >= 3)
                            {
                                parsedItem.ParentBarcode = columns[0].Trim();
                                parsedItem.ChildBarcode = columns[1].Trim();
                                // An unparseable quantity becomes 0, and the check below then
                                // flags it as zero or negative.
                                decimal.TryParse(columns[2].Trim(), out decimal qty);
                                parsedItem.Quantity = qty;

                                // The checks run in order and only the first failure is reported:
                                // missing parent, then missing material, then quantity.
                                if (!storedBarcodes.Contains(parsedItem.ParentBarcode))
                                {
                                    parsedItem.Status = "خطأ: المركب غير موجود"; parsedItem.IsError = true;
                                }
                                else if (!storedBarcodes.Contains(parsedItem.ChildBarcode))
                                {
                                    parsedItem.Status = "خطأ: الخام غير موجود"; parsedItem.IsError = true;
                                }
                                else if (parsedItem.Quantity <= 0)
                                {
                                    parsedItem.Status = "خطأ: الكمية صفر أو سالبة"; parsedItem.IsError = true;
                                }
                                else
                                {
                                    parsedItem.Status = "صالح للربط"; parsedItem.IsError = false;
                                }
                            }
                            else { parsedItem.Status = "تنسيق الأعمدة خاطئ"; parsedItem.IsError = true; }
                            _recipePreviewList.Add(parsedItem);
                        }
                    }
                    dgRecipePreview.ItemsSource = null; dgRecipePreview.ItemsSource = _recipePreviewList;
                    int validCount = _recipePreviewList.Count(p => !p.IsError);
                    txtRecipePreviewStats.Text = $"صالحة: {validCount} | أخطاء: {_recipePreviewList.Count - validCount}";
                    btnConfirmRecipeImport.IsEnabled = validCount > 0;
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void BtnConfirmRecipeImport_Click(object sender, RoutedEventArgs e)
        {
            var validItems = _recipePreviewList.Where(p => !p.IsError).ToList();
            if (!validItems.Any()) return;

            using (var db = new OperaPosDbContext())
            {
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Loads only the products the valid rows refer to. If one was deleted
                        // after the preview, the indexer below throws and the transaction rolls
                        // back.
                        var allBarcodesInvolved = validItems.Select(r => r.ParentBarcode).Concat(validItems.Select(r => r.ChildBarcode)).Distinct().ToList();
                        var productsDict = db.Products.Where(p => allBarcodesInvolved.Contains(p.Barcode)).ToDictionary(p => p.Barcode, p => p);

                        // Replace semantics: every stored component of each parent named in the
                        // file is deleted before the file's rows are added. The file must
                        // therefore list a parent's full recipe, while parents not in the file
                        // stay as they are.
                        var parentIds = validItems.Select(r => productsDict[r.ParentBarcode].ProductId).Distinct().ToList();
                        var oldComponents = db.ProductComponent.Where(c => parentIds.Contains(c.ParentProductId)).ToList();
                        db.ProductComponent.RemoveRange(oldComponents);
                        db.SaveChanges();

                        foreach (var item in validItems)
                        {
                            var parent = productsDict[item.ParentBarcode];
                            var child = productsDict[item.ChildBarcode];

                            // Marks the parent as composite even if it was imported as an ordinary
                            // product. The tracked change is saved by the next SaveChanges.
                            parent.IsComposite = true;

                            db.ProductComponent.Add(new ProductComponent
                            {
                                ParentProductId = parent.ProductId,
                                ChildProductId = child.ProductId,
                                QuantityNeeded = item.Quantity
                            });
                        }
                        // The new component rows must be saved before the cost loop, because that
                        // loop reads them back from the database.
                        db.SaveChanges();

                        // The cost of each parent is the sum of quantity times the material's
                        // purchase price. For example, 0.015 × 200 plus 2 × 0.5 gives 3 + 1 = 4,
                        // which becomes the parent's purchase price.
                        foreach (var pId in parentIds)
                        {
                            var components = db.ProductComponent.Include(c => c.ChildProduct).Where(c => c.ParentProductId == pId);
                            decimal recipeCost = components.Sum(c => c.QuantityNeeded * c.ChildProduct.PurchasePrice);
                            
                            // Find returns the already tracked instance when there is one, so the
                            // price set here goes into the same context that saves below.
                            var parentProd = db.Products.Find(pId);
                            if (parentProd != null)
                            {
                                parentProd.PurchasePrice = recipeCost;
                            }
                        }
                        db.SaveChanges();
                        transaction.Commit();
                        MessageBox.Show("تم ربط مكونات الخلطات وحساب التكلفة آلياً بنجاح!", "تم", MessageBoxButton.OK, MessageBoxImage.Information);

                        // Resets the recipe preview after the commit so the same rows can't be
                        // applied twice.
                        _recipePreviewList.Clear(); dgRecipePreview.ItemsSource = null; btnConfirmRecipeImport.IsEnabled = false; txtRecipePreviewStats.Text = "";
                    }
                    catch (Exception ex) { transaction.Rollback(); MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
                }
            }
        }

        private void BtnExportData_Click(object sender, RoutedEventArgs e)
        {
            // The file name carries the export date, so exports from different days don't
            // overwrite each other by default.
            var sfd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = $"Export_{DateTime.Now:yyyyMMdd}.csv", Title = "تصدير المنتجات" };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    using (var db = new OperaPosDbContext())
                    {
                        var products = db.Products.Include(p => p.Category).ToList();
                        StringBuilder csv = new StringBuilder();
                        csv.AppendLine("الباركود,اسم_المنتج,التصنيف,سعر_التكلفة,سعر_البيع,الرصيد_الحالي,النوع,الوحدة_الأساسية,سعر_الجملة,سعر_الموزع,يملك_وحدة_كبرى,اسم_الوحدة_الكبرى,باركود_الوحدة_الكبرى,معامل_التحويل,سعر_بيع_الوحدة_الكبرى");
                        foreach (var p in products)
                        {
                            // Commas become spaces and quotes are removed so the plain comma split
                            // in the import reads the same columns. Unit names only have commas
                            // replaced, and barcodes are written as stored.
                            string name = p.ProductName?.Replace(",", " ").Replace("\"", "") ?? "";
                            string cat = p.Category?.CategoryName?.Replace(",", " ").Replace("\"", "") ?? "عام";
                            // Reverses the type mapping used on import. A product flagged as both
                            // service and composite is exported as a service.
                            string pType = p.IsService == true ? "خدمة" : p.IsComposite ? "خلطة" : "منتج عادي";
                            string hasLarge = p.HasLargeUnit ? "1" : "0";
                            string baseUnit = p.BaseUnitName?.Replace(",", " ") ?? "قطعة";
                            string largeUnit = p.LargeUnitName?.Replace(",", " ") ?? "";
                            
                            // A null stock is written as 0. Decimals are formatted in the current
                            // culture, so the file imports back with the same values on a machine
                            // with the same settings.
                            csv.AppendLine($"{p.Barcode},{name},{cat},{p.PurchasePrice},{p.SalePrice},{p.CurrentStock ?? 0},{pType},{baseUnit},{p.WholesalePrice},{p.DistributorPrice},{hasLarge},{largeUnit},{p.LargeUnitBarcode},{p.LargeUnitConversion},{p.LargeUnitSalePrice}");
                        }
                        File.WriteAllText(sfd.FileName, csv.ToString(), new UTF8Encoding(true));
                    }
                    MessageBox.Show("تم تصدير المنتجات بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void BtnExportRecipes_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog { Filter = "CSV (Comma delimited)|*.csv", FileName = $"Recipes_Export_{DateTime.Now:yyyyMMdd}.csv", Title = "تصدير الخلطات" };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    using (var db = new OperaPosDbContext())
                    {
                        // Loads every component with both of its products, so barcodes can be
                        // written without a query per row.
                        var components = db.ProductComponent.Include(c => c.ParentProduct).Include(c => c.ChildProduct).ToList();
                        StringBuilder csv = new StringBuilder();
                        csv.AppendLine("باركود_المنتج_المركب,باركود_المادة_الخام,الكمية_المطلوبة");

                        foreach (var c in components)
                        {
                            // Skips components whose parent or material product wasn't loaded, so
                            // every written row refers to two barcodes.
                            if (c.ParentProduct != null && c.ChildProduct != null)
                            {
                                // Uses the same three-column layout as the recipe import, so
                                // importing this file again replaces each listed parent's
                                // components with the exported set.
                                csv.AppendLine($"{c.ParentProduct.Barcode},{c.ChildProduct.Barcode},{c.QuantityNeeded}");
                            }
                        }
                        File.WriteAllText(sfd.FileName, csv.ToString(), new UTF8Encoding(true));
                    }
                    MessageBox.Show("تم تصدير الخلطات بنجاح. يمكنك الآن تعديل الكميات وإعادة استيرادها لتحديث النظام.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { MessageBox.Show("حدث خطأ أثناء تصدير الخلطات:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }
    }
}
