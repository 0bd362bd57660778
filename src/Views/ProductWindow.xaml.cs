/*
 * Backs a modal dialog that creates a new product or edits an existing one, covering units,
 * prices, button color, image and, for composite items, a recipe of raw-material components. Both
 * constructors call SetupWindow first, which loads categories and raw materials, applies the
 * wholesale and centralized-catalog settings and binds the recipe grid; the edit constructor then
 * fills the controls from the passed entity. ChkProductType_Changed keeps the service and
 * composite switches exclusive and shows the matching panels, while recipe edits recompute the
 * cost into the cost fields. BtnSave_Click validates input, enforces a product-count limit for new
 * items, writes the product and then replaces its recipe rows, and reports success through
 * DialogResult with ProductToSave holding the stored entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jaltatec.Models;
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace Jaltatec.Views
{
    public partial class ProductWindow : Window
    {
        /// <summary>
        /// Categories loaded once in SetupWindow and used as the category combo's items; the combo
        /// selects by CategoryId.
        /// </summary>
        private List<Category> _categories;
        /// <summary>
        /// Path of an image picked in this session; it stays null unless the user chooses one, and
        /// on save null means an edited product keeps its existing image path.
        /// </summary>
        private string _selectedImagePath;
        /// <summary>
        /// For edit this is the entity passed in; for add it is a fresh Product with ProductId 0,
        /// which save and the stock-adjustment button treat as not yet stored. After a successful
        /// save it is replaced by the entity written to the database, so the caller can read it.
        /// </summary>
        public Product ProductToSave { get; private set; }

        // قائمة بؤلئك المكونات المنسقة حالياً في الشاشة
        private System.Collections.ObjectModel.ObservableCollection<ProductComponent> _recipeItems = new System.Collections.ObjectModel.ObservableCollection<ProductComponent>();

        // ==========================================
        // 1. مُنشئ إضافة منتج جديد
        // ==========================================
        public ProductWindow()
        {
            InitializeComponent();
            ProductToSave = new Product();
            // SetupWindow touches named controls, so it can only run after InitializeComponent.
            SetupWindow();
            // Runs the type handler by hand so the panels start in the plain-product state: with
            // both boxes unchecked the cost box is enabled and the recipe panel hidden.
            ChkProductType_Changed(null, null);
            txtStock.Text = "0";
        }

        // ==========================================
        // 2. مُنشئ تعديل منتج موجود
        // ==========================================
        public ProductWindow(Product productToEdit)
        {
            InitializeComponent();
            ProductToSave = productToEdit;
            // SetupWindow resets the category and button-color selections to their first entries,
            // so it must run before the fields below are filled, or those selections would be
            // overwritten.
            SetupWindow();

            // تعبئة البيانات الأساسية
            txtName.Text = ProductToSave.ProductName;
            txtBarcode.Text = ProductToSave.Barcode;
            txtCostPrice.Text = ProductToSave.PurchasePrice.ToString();
            txtSalePrice.Text = ProductToSave.SalePrice.ToString();
            chkIsVariableWeight.IsChecked = ProductToSave.IsVariableWeight;

            // تعبئة الوحدات
            txtBaseUnit.Text = string.IsNullOrWhiteSpace(ProductToSave.BaseUnitName) ? "قطعة" : ProductToSave.BaseUnitName;
            chkHasLargeUnit.IsChecked = ProductToSave.HasLargeUnit;

            // Large-unit boxes are filled only when the flag is set; otherwise they stay empty and
            // ChkHasLargeUnit_Changed supplies defaults if the box is ticked later.
            if (ProductToSave.HasLargeUnit)
            {
                txtLargeUnitName.Text = ProductToSave.LargeUnitName;
                txtLargeUnitBarcode.Text = ProductToSave.LargeUnitBarcode;
                txtLargeUnitConversion.Text = ProductToSave.LargeUnitConversion?.ToString();
                txtLargeUnitSalePrice.Text = ProductToSave.LargeUnitSalePrice?.ToString();
            }

            txtWholesalePrice.Text = ProductToSave.WholesalePrice?.ToString();
            txtDistributorPrice.Text = ProductToSave.DistributorPrice?.ToString();
            // Stock is only displayed; save never reads this box, so stock changes for a stored
            // product go through the adjustment window.
            txtStock.Text = ProductToSave.CurrentStock.ToString();

            // تحديد التصنيف والإعدادات
            cbCategory.SelectedValue = ProductToSave.CategoryId;
            chkIsService.IsChecked = ProductToSave.IsService;
            chkIsFavorite.IsChecked = ProductToSave.IsFavorite;
            chkIsComposite.IsChecked = ProductToSave.IsComposite;

            // تحديد لون الزر
            if (!string.IsNullOrEmpty(ProductToSave.ButtonColor))
            {
                // Picks the entry whose Tag string equals the stored color; if none matches, the
                // first entry chosen in SetupWindow stays selected.
                foreach (ComboBoxItem item in cbButtonColor.Items)
                {
                    if (item.Tag.ToString() == ProductToSave.ButtonColor)
                    {
                        cbButtonColor.SelectedItem = item;
                        break;
                    }
                }
            }

            // عرض الصورة
            if (!string.IsNullOrEmpty(ProductToSave.ImagePath) && File.Exists(ProductToSave.ImagePath))
            {
                // Thanks to the existence check, a missing file simply leaves the no-image
                // placeholder visible.
                DisplayImage(ProductToSave.ImagePath);
            }

            // جلب مكونات الوصفة إذا كانت صنفاً مركباً
            if (ProductToSave.IsComposite && ProductToSave.ProductId > 0)
            {
                // Rows are loaded only for a stored composite; LoadExistingRecipe also writes the
                // computed cost into both cost fields.
                LoadExistingRecipe();
            }

            // Runs last so the panels match the loaded flags. For a composite it replaces the cost
            // box text with the automatic-cost placeholder, which is why save reads a composite's
            // cost from txtCalculatedCost.
            ChkProductType_Changed(null, null);
        }

        /// <summary>
        /// Uses one short-lived context to load lookup data and the first settings row, then
        /// decides which sections are visible and which fields are editable.
        /// </summary>
        private void SetupWindow()
        {
            using (var db = new OperaPosDbContext())
            {
                _categories = db.Categories.ToList();

                cbCategory.ItemsSource = _categories;
                cbCategory.SelectedValuePath = "CategoryId";

                // With at least one category the first is preselected; an empty list leaves no
                // selection, and save then stores a null CategoryId.
                if (_categories.Count > 0) cbCategory.SelectedIndex = 0;

                // جلب المواد الخام (الأصناف البسيطة فقط ليختارها المستخدم في الوصفة)
                var rawMaterials = db.Products
                    .Where(p => p.IsComposite == false && p.IsService == false)
                    .ToList();
                // Services and composite items are excluded, so a recipe can only reference simple
                // items and cannot nest another recipe.
                cbRawMaterials.ItemsSource = rawMaterials;

                // التحقق من حالة النظام لتفعيل أقسام الجملة
                var Setting = db.AppSettings.FirstOrDefault();
                // Wholesale and distributor sections appear only when a settings row exists with
                // IsWholesale true; with no settings row they are hidden, but their text is still
                // read on save.
                if (Setting != null && Setting.IsWholesale == true)
                {
                    panelWholesaleUnits.Visibility = Visibility.Visible;
                    panelWholesalePrice.Visibility = Visibility.Visible;
                    panelDistributorPrice.Visibility = Visibility.Visible;
                    txtWholesalePrice.Visibility = Visibility.Visible;
                    txtDistributorPrice.Visibility = Visibility.Visible;
                }
                else
                {
                    panelWholesaleUnits.Visibility = Visibility.Collapsed;
                    panelWholesalePrice.Visibility = Visibility.Collapsed;
                    panelDistributorPrice.Visibility = Visibility.Collapsed;
                    txtWholesalePrice.Visibility = Visibility.Collapsed;
                    txtDistributorPrice.Visibility = Visibility.Collapsed;
                }
                // ==========================================
                // 🔐 نظام الدرع الواقي (Security Sandbox)
                // ==========================================
                bool isPaid = Setting != null && Setting.CloudBackupExpiryDate.HasValue && Setting.CloudBackupExpiryDate.Value.Date >= DateTime.Today;

                // isPaid holds when the cloud backup expiry date is today or later, compared by
                // date only. With a centralized catalog and such a subscription, name, barcode,
                // prices, units, type switches, variable weight, recipe and image become read-only
                // here, while category, favorite and button color stay editable.
                if (Setting != null && Setting.IsCentralizedCatalog && isPaid)
                {
                    // الجهاز يدار من المقر لأن الاشتراك ساري
                    txtName.IsReadOnly = true;
                    txtBarcode.IsReadOnly = true;
                    txtCostPrice.IsReadOnly = true;
                    txtSalePrice.IsReadOnly = true;
                    txtBaseUnit.IsReadOnly = true;
                    chkHasLargeUnit.IsEnabled = false;
                    txtLargeUnitName.IsReadOnly = true;
                    txtLargeUnitBarcode.IsReadOnly = true;
                    txtLargeUnitConversion.IsReadOnly = true;
                    txtLargeUnitSalePrice.IsReadOnly = true;
                    if (btnGenLargeBarcode != null) btnGenLargeBarcode.Visibility = Visibility.Collapsed;
                    chkIsService.IsEnabled = false;
                    chkIsComposite.IsEnabled = false;
                    panelRecipe.IsEnabled = false;

                    if (btnChangeImage != null) btnChangeImage.Visibility = Visibility.Collapsed;
                    if (btnGenBarcode != null) btnGenBarcode.Visibility = Visibility.Collapsed;

                    // السماح بتعديل خصائص البيع المحلي
                    cbCategory.IsEnabled = true;
                    chkIsFavorite.IsEnabled = true;
                    cbButtonColor.IsEnabled = true;
                    chkIsVariableWeight.IsEnabled = false;
                }
                else
                {
                    // الجهاز حر في إدارة منتجاته
                    txtName.IsReadOnly = false;
                    txtBarcode.IsReadOnly = false;
                    txtCostPrice.IsReadOnly = false;
                    txtSalePrice.IsReadOnly = false;
                    txtBaseUnit.IsReadOnly = false;
                    chkHasLargeUnit.IsEnabled = true;
                    txtLargeUnitName.IsReadOnly = false;
                    txtLargeUnitBarcode.IsReadOnly = false;
                    txtLargeUnitConversion.IsReadOnly = false;
                    txtLargeUnitSalePrice.IsReadOnly = false;
                    if (btnGenLargeBarcode != null) btnGenLargeBarcode.Visibility = Visibility.Visible;
                    chkIsService.IsEnabled = true;
                    chkIsComposite.IsEnabled = true;
                    panelRecipe.IsEnabled = true;
                    chkIsVariableWeight.IsEnabled = true;

                    if (btnChangeImage != null) btnChangeImage.Visibility = Visibility.Visible;
                    if (btnGenBarcode != null) btnGenBarcode.Visibility = Visibility.Visible;
                }
            }

            // The grid is bound once to this collection instance; later adds and removes reach it
            // through collection notifications.
            dgRecipe.ItemsSource = _recipeItems;
            // Default color is the first entry; the edit constructor may change it afterwards.
            cbButtonColor.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a 13-character code: the digit 9 followed by the current time to the second in
        /// yyMMddHHmmss form, so it differs from a base barcode generated in the same second. Two
        /// clicks within one second produce the same value.
        /// </summary>
        private void BtnGenLargeBarcode_Click(object sender, RoutedEventArgs e)
        {
            // بادئة '9' لتمييز الباركود
            txtLargeUnitBarcode.Text = "9" + DateTime.Now.ToString("yyMMddHHmmss");
        }

        /// <summary>
        /// Replaces the grid rows with ProductToSave's stored components, including each child
        /// product so CalculateRecipeCost can read its purchase price. A failure is shown in a
        /// message box and leaves the list empty or partly filled.
        /// </summary>
        private void LoadExistingRecipe()
        {
            try
            {
                _recipeItems.Clear();
                using (var db = new OperaPosDbContext())
                {
                    var existingItems = db.ProductComponent
                        .Include(c => c.ChildProduct)
                        .Where(c => c.ParentProductId == ProductToSave.ProductId)
                        .ToList();

                    foreach (var item in existingItems)
                    {
                        // Rows are added into the existing collection instead of assigning a new
                        // list, because the grid stays bound to this instance.
                        _recipeItems.Add(item);
                    }
                }

                dgRecipe.Items.Refresh();
                CalculateRecipeCost();
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء جلب المكونات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -------------------------------------------------------------
        // التحكم في نوع المنتج وعرض قسم المكونات
        // -------------------------------------------------------------
        private void ChkProductType_Changed(object sender, RoutedEventArgs e)
        {
            // Service takes priority: if both boxes end up checked, the service branch clears
            // composite. The null checks keep the handler harmless if it runs before those
            // elements exist.
            if (chkIsService.IsChecked == true)
            {
                // Services carry no stock and no recipe but keep a hand-entered cost.
                chkIsComposite.IsChecked = false;
                if (panelStock != null) panelStock.Opacity = 0.5;
                if (txtStock != null) txtStock.Text = "0";
                if (panelRecipe != null) panelRecipe.Visibility = Visibility.Collapsed;
                if (panelCost != null) panelCost.Opacity = 1.0;
                if (txtCostPrice != null)
                {
                    txtCostPrice.IsEnabled = true;
                }
            }
            else if (chkIsComposite.IsChecked == true)
            {
                // Composite items hold no stock of their own; their cost comes from the recipe, so
                // the box is disabled and shows a placeholder.
                chkIsService.IsChecked = false;
                if (panelStock != null) panelStock.Opacity = 0.5;
                if (txtStock != null) txtStock.Text = "0";
                if (panelCost != null) panelCost.Opacity = 0.5;
                if (txtCostPrice != null)
                {
                    txtCostPrice.IsEnabled = false;
                    txtCostPrice.Text = "يُحسب آلياً";
                }
                if (panelRecipe != null) panelRecipe.Visibility = Visibility.Visible;
            }
            else
            {
                if (panelStock != null) panelStock.Opacity = 1.0;
                if (panelCost != null) panelCost.Opacity = 1.0;
                if (txtCostPrice != null)
                {
                    txtCostPrice.IsEnabled = true;
                    // When switching back from composite, the placeholder becomes 0 so the box
                    // parses on save; any other text is left untouched.
                    if (txtCostPrice.Text == "يُحسب آلياً") txtCostPrice.Text = "0";
                }
                if (panelRecipe != null) panelRecipe.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Adds the chosen raw material with a positive quantity, or increases the quantity of the
        /// row already holding it, so each material appears once. Example: adding 0.050 twice for
        /// the same material leaves one row with 0.100.
        /// </summary>
        private void BtnAddRecipeItem_Click(object sender, RoutedEventArgs e)
        {
            var selectedMaterial = cbRawMaterials.SelectedItem as Product;
            if (selectedMaterial != null)
            {
                if (decimal.TryParse(txtRecipeQty.Text, out decimal qty) && qty > 0)
                {
                    var existingRow = _recipeItems.FirstOrDefault(i => i.ChildProductId == selectedMaterial.ProductId);
                    if (existingRow != null)
                    {
                        existingRow.QuantityNeeded += qty;
                    }
                    else
                    {
                        _recipeItems.Add(new ProductComponent
                        {
                            ChildProductId = selectedMaterial.ProductId,
                            ChildProduct = selectedMaterial,
                            QuantityNeeded = qty
                        });
                    }

                    txtRecipeQty.Clear();
                    // Refresh matters in the merge case, since changing QuantityNeeded on an
                    // existing row raises no collection change.
                    dgRecipe.Items.Refresh();
                    CalculateRecipeCost();
                }
                else
                {
                    // Reached for empty, non-numeric, zero or negative quantity text.
                    MessageBox.Show("الرجاء إدخال كمية صحيحة (مثال: 0.050)", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("الرجاء اختيار مادة خام من القائمة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The grid sets each row button's DataContext to that row's component, which identifies
        /// the row to remove; removal notifies the grid, so only the cost is recomputed.
        /// </summary>
        private void BtnRemoveRecipeItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ProductComponent itemToRemove)
            {
                _recipeItems.Remove(itemToRemove);
                CalculateRecipeCost();
            }
        }

        /// <summary>
        /// Sums purchase price times quantity over rows whose child product is loaded; rows without
        /// one add nothing. Example: 0.050 at 20.00 plus 2 at 5.00 gives 1.00 + 10.00 = 11.00,
        /// shown with two decimals in both the cost label and the cost box.
        /// </summary>
        private void CalculateRecipeCost()
        {
            decimal totalCost = 0;
            foreach (var item in _recipeItems)
            {
                if (item.ChildProduct != null)
                {
                    totalCost += (item.ChildProduct.PurchasePrice * item.QuantityNeeded);
                }
            }
            txtCalculatedCost.Text = totalCost.ToString("N2");
            txtCostPrice.Text = totalCost.ToString("N2");
        }

        // -------------------------------------------------------------
        // إدارة الصور والباركود
        // -------------------------------------------------------------
        private void BtnSelectImage_Click(object sender, RoutedEventArgs e)
        {
            // Only jpg, jpeg and png files are offered; a cancelled dialog keeps the previous
            // choice.
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Image Files|*.jpg;*.jpeg;*.png";
            if (openFileDialog.ShowDialog() == true)
            {
                // The file is only previewed here; it is copied into the application data folder
                // on save.
                _selectedImagePath = openFileDialog.FileName;
                DisplayImage(_selectedImagePath);
            }
        }

        /// <summary>
        /// OnLoad caching reads the whole file during EndInit, so the file is not held open
        /// afterwards. Any load error is swallowed, leaving the previous image and placeholder as
        /// they were.
        /// </summary>
        private void DisplayImage(string path)
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                imgProduct.Source = bitmap;
                txtNoImage.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Produces a 12-digit code from the current time to the second; uniqueness against other
        /// products is checked only on save.
        /// </summary>
        private void BtnGenBarcode_Click(object sender, RoutedEventArgs e)
        {
            txtBarcode.Text = DateTime.Now.ToString("yyMMddHHmmss");
        }

        /// <summary>
        /// Paints the preview from the entry's Tag string parsed by ColorConverter, for example a
        /// hex value such as #FF0000; an unparsable tag is ignored and the preview stays unchanged.
        /// </summary>
        private void CbButtonColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbButtonColor.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                try
                {
                    borderPreview.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(item.Tag.ToString()));
                }
                catch { }
            }
        }

        // -------------------------------------------------------------
        // حفظ المنتج مع حماية الوصفة والوحدات
        // -------------------------------------------------------------
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // التحقق من الحقول الأساسية
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                // Validation runs before any database work; each failure warns, focuses the
                // offending box and returns with the dialog still open.
                MessageBox.Show("الرجاء إدخال اسم المنتج.", "حقل مطلوب", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtName.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(txtBarcode.Text))
            {
                MessageBox.Show("الرجاء إدخال أو توليد باركود للمنتج.", "حقل مطلوب", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtBarcode.Focus();
                return;
            }
            // Only whether the sale price parses in the current culture is checked here.
            if (!decimal.TryParse(txtSalePrice.Text, out decimal salePrice))
            {
                MessageBox.Show("الرجاء إدخال سعر بيع صحيح كأرقام.", "إدخال خاطئ", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSalePrice.Focus();
                return;
            }

            // التحقق من بيانات الكرتونة إذا كانت مفعلة
            if (chkHasLargeUnit.IsChecked == true)
            {
                // These checks apply only when the large-unit box is ticked: a barcode is required
                // and the conversion must exceed 1, so 1 or 0.5 is rejected while 12 passes. Name
                // and large-unit price are not required.
                if (string.IsNullOrWhiteSpace(txtLargeUnitBarcode.Text))
                {
                    MessageBox.Show("الرجاء إدخال باركود للوحدة الكبرى (الكرتونة).", "حقل مطلوب", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtLargeUnitBarcode.Focus();
                    return;
                }
                if (!decimal.TryParse(txtLargeUnitConversion.Text, out decimal conv) || conv <= 1)
                {
                    MessageBox.Show("الرجاء إدخال معامل تحويل صحيح (أكبر من 1). مثال: الكرتونة فيها 12 قطعة.", "إدخال خاطئ", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtLargeUnitConversion.Focus();
                    return;
                }
            }

            // The whole save uses one context; product fields are written first, then the recipe,
            // in separate SaveChanges calls. Any exception shows its message and keeps the dialog
            // open.
            try
            {
                using (var db = new OperaPosDbContext())
                {
                    string newBarcode = txtBarcode.Text.Trim();

                    // فحص تكرار الباركود للقطعة الواحدة
                    if (db.Products.Any(p => p.Barcode == newBarcode && p.ProductId != ProductToSave.ProductId))
                    {
                        // The current product's own id is excluded, so re-saving an unchanged
                        // barcode passes; a new product's id 0 matches no stored row, so every
                        // product is compared.
                        MessageBox.Show("هذا الباركود مسجل مسبقاً لمنتج آخر! الرجاء إدخال باركود مختلف.", "تكرار الباركود", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // ==========================================
                    // 🔒 نظام فحص الحدود للترخيص (Security & Limits Check)
                    // ==========================================
                    if (ProductToSave.ProductId == 0) // إذا كان منتجاً جديداً تماماً
                    {
                        // Only new products count against the limit. A MaxProducts value in
                        // settings wins; without it a plan type of pro in any letter case removes
                        // the limit, otherwise the default 2000 applies. The test is count >=
                        // limit, so with 2000 products stored the next one is refused.
                        var appSettings = db.AppSettings.FirstOrDefault();
                        int maxProducts = 2000; // حد النسخة المجانية الافتراضي

                        if (appSettings != null)
                        {
                            if (appSettings.MaxProducts != null) maxProducts = appSettings.MaxProducts.Value;
                            else if (appSettings.PlanType?.ToLower() == "pro") maxProducts = int.MaxValue;
                        }

                        int currentProductsCount = db.Products.Count();
                        if (currentProductsCount >= maxProducts)
                        {
                            MessageBox.Show($"عفواً، لقد وصلت للحد الأقصى للمنتجات المسموح بها في باقتك ({maxProducts} منتج).\nلإضافة منتجات أكثر، يرجى التواصل معنا للترقية إلى الباقة السحابية أو باقة المحترفين.", "ترقية الباقة المطلوبة", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    Product product;

                    if (ProductToSave.ProductId == 0)
                    {
                        product = new Product();
                        db.Products.Add(product);
                    }
                    else
                    {
                        // Edit reloads the entity by id in this context instead of attaching the
                        // window's copy; if it no longer exists, the method returns silently with
                        // the dialog still open.
                        product = db.Products.Find(ProductToSave.ProductId);
                        if (product == null) return;
                        // Update marks the tracked entity so all its columns are written on
                        // SaveChanges.
                        db.Products.Update(product);
                    }

                    // تحديث بيانات الصنف
                    product.ProductName = txtName.Text;
                    product.Barcode = newBarcode;
                    product.IsService = chkIsService.IsChecked ?? false;
                    product.IsComposite = chkIsComposite.IsChecked ?? false;
                    product.IsFavorite = chkIsFavorite.IsChecked ?? false;
                    // SelectedValue is the chosen category's CategoryId, or null when nothing is
                    // selected.
                    product.CategoryId = (int?)cbCategory.SelectedValue;
                    product.IsVariableWeight = chkIsVariableWeight.IsChecked ?? false;

                    // Without a selected color entry the previous ButtonColor is kept.
                    if (cbButtonColor.SelectedItem is ComboBoxItem colorItem) product.ButtonColor = colorItem.Tag.ToString();

                    // ربط الأسعار
                    if (decimal.TryParse(txtSalePrice.Text, out decimal sprice)) product.SalePrice = sprice;
                    else product.SalePrice = 0m;

                    // A composite's cost is read from the calculated label because the cost box
                    // holds placeholder text; for other types unparsable cost text leaves
                    // PurchasePrice unchanged.
                    if (product.IsComposite)
                    {
                        if (decimal.TryParse(txtCalculatedCost.Text, out decimal calculatedCost)) product.PurchasePrice = calculatedCost;
                    }
                    else
                    {
                        if (decimal.TryParse(txtCostPrice.Text, out decimal costPrice)) product.PurchasePrice = costPrice;
                    }

                    // Wholesale and distributor prices become null when their text is empty or not
                    // a number, even while their sections are hidden.
                    if (decimal.TryParse(txtWholesalePrice.Text, out decimal wPrice)) product.WholesalePrice = wPrice;
                    else product.WholesalePrice = null;

                    if (decimal.TryParse(txtDistributorPrice.Text, out decimal distPrice)) product.DistributorPrice = distPrice;
                    else product.DistributorPrice = null;

                    // ربط الوحدات وأسعارها في قاعدة البيانات
                    product.BaseUnitName = string.IsNullOrWhiteSpace(txtBaseUnit.Text) ? "قطعة" : txtBaseUnit.Text.Trim();
                    product.HasLargeUnit = chkHasLargeUnit.IsChecked == true;

                    // With a large unit the texts are copied and unparsable numbers keep the
                    // earlier values; without one all four large-unit columns are cleared so no
                    // stale data remains.
                    if (product.HasLargeUnit == true)
                    {
                        product.LargeUnitName = txtLargeUnitName.Text.Trim();
                        product.LargeUnitBarcode = txtLargeUnitBarcode.Text.Trim();

                        if (decimal.TryParse(txtLargeUnitConversion.Text, out decimal conv)) product.LargeUnitConversion = conv;
                        if (decimal.TryParse(txtLargeUnitSalePrice.Text, out decimal lPrice)) product.LargeUnitSalePrice = lPrice;
                    }
                    else
                    {
                        product.LargeUnitName = null;
                        product.LargeUnitBarcode = null;
                        product.LargeUnitConversion = null;
                        product.LargeUnitSalePrice = null;
                    }

                    // Stock is zeroed for new products, services and composites; an existing
                    // simple product keeps its stored stock.
                    if (ProductToSave.ProductId == 0 || product.IsService == true || product.IsComposite == true)
                    {
                        product.CurrentStock = 0;
                    }

                    // حفظ صورة المنتج
                    if (!string.IsNullOrEmpty(_selectedImagePath))
                    {
                        // A picked image is copied into a per-user application-data subfolder
                        // created on first use. The file name uses the current tick count plus the
                        // original extension, so each save makes a new file.
                        string imageFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaltaTec_POS", "ProductImages");
                        if (!Directory.Exists(imageFolder)) Directory.CreateDirectory(imageFolder);
                        string fileName = $"Prod_{DateTime.Now.Ticks}{Path.GetExtension(_selectedImagePath)}";
                        string destPath = Path.Combine(imageFolder, fileName);
                        File.Copy(_selectedImagePath, destPath, true);
                        product.ImagePath = destPath;
                    }
                    else if (ProductToSave.ProductId > 0)
                    {
                        // With no newly picked image, an edit keeps the path loaded with the
                        // entity; a new product keeps the entity's default.
                        product.ImagePath = ProductToSave.ImagePath;
                    }

                    // IsSynced is cleared on every save; this first SaveChanges also assigns a new
                    // product's id, which the recipe rows below need.
                    product.IsSynced = false;
                    db.SaveChanges();
                    // ProductToSave now refers to the stored entity, so the caller sees the saved
                    // values and id.
                    ProductToSave = product;

                    // حفظ الوصفة
                    if (product.ProductId > 0)
                    {
                        // The recipe is replaced as a whole: old component rows are deleted and
                        // saved first, then the grid rows are inserted. A product that is no
                        // longer composite, or has an empty grid, ends with no components.
                        var oldRecipe = db.ProductComponent.Where(c => c.ParentProductId == product.ProductId).ToList();
                        if (oldRecipe.Any())
                        {
                            db.ProductComponent.RemoveRange(oldRecipe);
                            db.SaveChanges();
                        }

                        if (product.IsComposite == true && _recipeItems.Count > 0)
                        {
                            foreach (var item in _recipeItems)
                            {
                                // Only ids and quantity are copied, not the ChildProduct objects
                                // loaded by other contexts, so this context does not track those
                                // products as new entities.
                                var newComponent = new ProductComponent
                                {
                                    ParentProductId = product.ProductId,
                                    ChildProductId = item.ChildProductId,
                                    QuantityNeeded = item.QuantityNeeded
                                };
                                db.ProductComponent.Add(newComponent);
                            }

                            // فحص حساسية الكتالوج لتفعيل المزامنة التلقائية عند إنشاء الوصفة
                            var currentSettings = db.AppSettings.FirstOrDefault();
                            // The flag is set again when there is no settings row or no
                            // centralized catalog, and is stored with the components in the final
                            // save.
                            if (currentSettings == null || !currentSettings.IsCentralizedCatalog)
                            {
                                product.IsSynced = false; // سيرصده محرك المزامنة السينيوري فوراً في الرفع
                            }
                            db.SaveChanges();
                        }
                    }
                }

                // Reached only after every save succeeded; true tells the caller that
                // ProductToSave holds the saved product.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"حدث خطأ أثناء حفظ بيانات المنتج:\n{ex.Message}", "خطأ في النظام", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Shows the large-unit grid while ticked and fills an empty name and conversion with
        /// defaults, a conversion of 12 base units. Unticking only hides the grid and keeps its
        /// text, which save ignores since it clears the large-unit columns. The null check covers
        /// calls before the grid exists.
        /// </summary>
        private void ChkHasLargeUnit_Changed(object sender, RoutedEventArgs e)
        {
            if (gridLargeUnitInfo != null)
            {
                if (chkHasLargeUnit.IsChecked == true)
                {
                    gridLargeUnitInfo.Visibility = Visibility.Visible;
                    if (string.IsNullOrWhiteSpace(txtLargeUnitName.Text)) txtLargeUnitName.Text = "كرتونة";
                    if (string.IsNullOrWhiteSpace(txtLargeUnitConversion.Text)) txtLargeUnitConversion.Text = "12"; // تحويل افتراضي
                }
                else
                {
                    gridLargeUnitInfo.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Stock of a stored product is changed through a separate adjustment view hosted in a
        /// plain modal window; a product with id 0 is refused because it is not stored yet.
        /// </summary>
        private void BtnJumpToAdjustment_Click(object sender, RoutedEventArgs e)
        {
            if (ProductToSave.ProductId == 0)
            {
                MessageBox.Show("الرجاء (حفظ وإنهاء) المنتج أولاً ليتم إضافته لقاعدة البيانات، ثم يمكنك العودة لتسوية جرده.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Window adjWindow = new Window
            {
                Title = "تسوية الجرد",
                Width = 900,
                Height = 650,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // مررنا أولاً باركود الصنف الحالي الذي تعدل عليه ليجهزه فوراً داخل الشاشة
            StockAdjustmentView adjView = new StockAdjustmentView();
            // The stored barcode is passed, not the text box, so unsaved barcode edits are not
            // used.
            adjView.PreloadBarcode(ProductToSave.Barcode);

            adjWindow.Content = adjView;
            // ShowDialog blocks until the adjustment window closes, so the reread below runs only
            // after it is closed.
            adjWindow.ShowDialog();

            // بعد إغلاق نافذة التسوية، نعيد قراءة الكمية الجديدة من قاعدة البيانات ونحدث الشاشة الحالية فوراً
            using (var db = new OperaPosDbContext())
            {
                // A fresh context reads the current stock; if the product no longer exists the box
                // keeps its old value.
                var updatedProduct = db.Products.Find(ProductToSave.ProductId);
                if (updatedProduct != null)
                {
                    txtStock.Text = updatedProduct.CurrentStock.ToString();
                }
            }
        }

        /// <summary>
        /// False tells the caller nothing was saved; this window never modifies the passed entity
        /// before a save.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
