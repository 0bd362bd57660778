/*
 * Shows the product catalog in a grid and handles searching, adding, editing, deleting, printing
 * barcode labels and opening stock adjustment. Each handler opens its own short-lived
 * OperaPosDbContext, runs its queries and disposes it when the block ends. After a dialog reports
 * success, or after a sync or adjustment finishes, LoadData runs again to re-read the grid.
 * LoadData also reads the first AppSettings row to choose between branch mode and standalone mode.
 * In branch mode the add button is hidden and the refresh button, which pulls the catalog through
 * DataSyncService, is shown; standalone mode does the reverse.
 */
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;
using Jaltatec.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public partial class InventoryView : UserControl
    {
        /// <summary>
        /// LoadData must run after InitializeComponent because it sets the visibility of named
        /// buttons and fills the grid, and those fields are only assigned by InitializeComponent.
        /// </summary>
        public InventoryView()
        {
            InitializeComponent();
            LoadData();
        }

        /// <summary>
        /// Decides the display mode and then loads all products with their Category, ordered by
        /// name.
        /// </summary>
        private void LoadData() // الدالة الرئيسية
        {
            using (var context = new OperaPosDbContext())
            {
                // 1. فحص حالة المستأجر (Tenant Check)
                var settings = context.AppSettings.FirstOrDefault();
                // Both flags start false, so a missing settings row or a null expiry date leads to
                // standalone mode.
                bool isTenant = false;
                bool isSubscriptionActive = false;

                if (settings != null)
                {
                    // التحقق من أن الاشتراك لم ينتهِ
                    if (settings.CloudBackupExpiryDate.HasValue)
                    {
                        // Only the date parts are compared, so an expiry date equal to today still
                        // counts as active for the whole of today.
                        isSubscriptionActive = settings.CloudBackupExpiryDate.Value.Date >= DateTime.Today;
                    }

                    // Branch mode needs both the centralized-catalog flag and an unexpired
                    // subscription; for example, the flag set with yesterday's expiry date gives
                    // standalone mode.
                    isTenant = settings.IsCentralizedCatalog && isSubscriptionActive;
                }

                // 2. تعديل واجهة المستخدم بناءً على الحالة
                if (isTenant)
                {
                    // --- وضع الفرع (التابع) ---
                    btnAddProduct.Visibility = Visibility.Collapsed; // إخفاء زر إضافة منتج جديد
                    if (btnRefreshProducts != null)
                    {
                        btnRefreshProducts.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // --- وضع الفرع (المستقل) ---
                    btnAddProduct.Visibility = Visibility.Visible;
                    if (btnRefreshProducts != null)
                    {
                        btnRefreshProducts.Visibility = Visibility.Collapsed; // لا حاجة للمزامنة محلياً
                    }
                }

                // 3. عرض البيانات
                dgProducts.ItemsSource = context.Products.Include(p => p.Category).OrderBy(p => p.ProductName).ToList();
            }
        }

        /// <summary>
        /// Runs the same product query that ends LoadData, without the settings check or any button
        /// changes.
        /// </summary>
        private void LoadProductGrid()
        {
            using (var context = new OperaPosDbContext())
            {
                dgProducts.ItemsSource = context.Products
                    .Include(p => p.Category) // حمل بيانات التصنيف
                    .OrderBy(p => p.ProductName)
                    .ToList();
            }
        }

        /// <summary>
        /// Runs on each text change with a new context. A product matches when either its name or
        /// its barcode contains the typed text. Unlike LoadData, the result here is not ordered by
        /// name.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            using (var context = new OperaPosDbContext())
            {
                string filter = txtSearch.Text;
                dgProducts.ItemsSource = context.Products
                    .Include(p => p.Category)
                    .Where(p => p.ProductName.Contains(filter) || p.Barcode.Contains(filter))
                    .ToList();
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            ProductWindow win = new ProductWindow();
            // ShowDialog returns a nullable bool. Only an explicit true shows the success message
            // and reloads the grid, so cancelling or closing the window leaves the grid unchanged.
            if (win.ShowDialog() == true)
            {
                MessageBox.Show("تمت العملية بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadData(); // تحديث الشاشة لإظهار الكميات الجديدة
            }
        }

        // --- زر تحديث الأسعار ---
        private async void BtnRefreshProducts_Click(object sender, RoutedEventArgs e)
        {
            // Disables the clicked button so the pull cannot be started again while it is awaited.
            // The finally block enables it again whether the pull succeeds or fails.
            if (sender is Button btn) btn.IsEnabled = false;

            try
            {
                var syncService = new DataSyncService();
                // The await frees the UI thread during the pull. LoadData then runs back on the UI
                // thread and shows the pulled catalog.
                await syncService.PullCatalogAsync(); // انتظار العملية

                LoadData(); // تحديث القائمة
            }
            catch (Exception ex)
            {
                // This handler is async void, so an exception that escaped it would reach the
                // dispatcher instead of a caller. Catching it here turns it into a message box.
                MessageBox.Show("حدث خطأ غير متوقع: " + ex.Message);
            }
            finally
            {
                if (sender is Button button) button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The button's Tag must hold the product id as a boxed int, otherwise the cast throws. The
        /// local function reads the captured id.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // 1. جلب ID
            int id = (int)((Button)sender).Tag;

            // دالة مساعدة لتحميل المنتج وفتح النافذة
            void OpenProductWindow()
            {
                using (var context = new OperaPosDbContext())
                {
                    // If the product no longer exists, Find returns null and the handler does
                    // nothing.
                    var prod = context.Products.Find(id);
                    if (prod != null)
                    {
                        // The product passed to the window comes from this context, which stays
                        // open until the dialog closes.
                        var win = new ProductWindow(prod);
                        if (win.ShowDialog() == true)
                        {
                            MessageBox.Show("تم تعديل المنتج بنجاح");
                            LoadData();
                        }
                    }
                }
            }

            // 2. فتح نافذة التعديل
            OpenProductWindow();
        }

        /// <summary>
        /// The order matters. First the user confirms, then two reference checks can reject the
        /// delete, then the product's own recipe rows and the product are removed in a single
        /// SaveChanges.
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            int id = (int)((Button)sender).Tag;
            var result = MessageBox.Show("هل أنت متأكد من حذف هذا المنتج نهائياً؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                using (var context = new OperaPosDbContext())
                {
                    // =========================================================
                    // شرط 1: تحقق من الارتباطات المالية (الحركة اليومية)
                    // =========================================================
                    bool hasInvoiceDetails = context.InvoiceDetails
                        .Any(d => d.ProductId == id);

                    // The return exits inside the using block, so the context is still disposed.
                    if (hasInvoiceDetails)
                    {
                        MessageBox.Show(
                            "لا يمكن حذف هذا المنتج نهائياً لأنه مرتبط بفواتير أو حركات مالية سابقة.\n" +
                            "(يجب الاحتفاظ به لضمان صحة التقارير القديمة)",
                            "مرفوض", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // =========================================================
                    // شرط 2: تحقق من التصنيع (منتج مكون في وصفة)
                    // =========================================================
                    bool isUsedInRecipes = context.ProductComponent.Any(c => c.ChildProductId == id);

                    // This check only covers the product being used as a component of another
                    // product. Rows where this product is the parent are handled below.
                    if (isUsedInRecipes)
                    {
                        MessageBox.Show(
                            "لا يمكن حذف هذا المنتج لأنه مستخدم كمادة خام (مكون) داخل خلطة منتج آخر.\n" +
                            "الرجاء إزالته من الخلطة أولاً.",
                            "مرفوض", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // =========================================================
                    // إذا تم اجتياز جميع الشروط -> الحذف المادي عبر Entity Framework
                    // =========================================================
                    var product = context.Products.Find(id);
                    if (product != null)
                    {
                        try
                        {
                            // إذا كان منتج مركب، سنحذف خلطته أولاً لتجنب مشاكل الكائنات اليتيمة
                            var recipe = context.ProductComponent.Where(c => c.ParentProductId == id).ToList();
                            // Removing these recipe rows together with the product lets one
                            // SaveChanges write both deletions.
                            if (recipe.Any()) context.ProductComponent.RemoveRange(recipe);

                            context.Products.Remove(product);
                            context.SaveChanges(); // تنفيذ الحذف

                            MessageBox.Show("تم حذف المنتج بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                            // LoadData runs only after SaveChanges succeeds. If it throws, the
                            // catch shows the error and the grid stays as it was.
                            LoadData(); // تحديث الشاشة
                        }
                        catch (Exception ex)
                        {
                            // في حال وجود أي ارتباط خفي آخر، سيتم إظهار الخطأ هنا
                            MessageBox.Show("حدث خطأ أثناء محاولة الحذف: \n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Here the Tag must carry a whole Product object, unlike the edit and delete buttons,
        /// which expect an int id. Any other Tag makes the as-cast give null, and the method
        /// returns silently.
        /// </summary>
        private void BtnPrintBarcode_Click(object sender, RoutedEventArgs e)
        {
            // 1. جلب المنتج
            var product = ((Button)sender).Tag as Product;
            if (product == null) return;

            // 2. اختيار الطابعة
            var pd = new PrintDialog();
            if (pd.ShowDialog() == true)
            {
                // 3. تجهيز الملصق
                var label = new BarcodeLabel();
                label.SetData(product.ProductName, product.Barcode, product.SalePrice);

                // 4. الطباعة
                Size pageSize = new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight);
                // The label is never placed in a window, so it gets no layout pass of its own.
                // Measure against the printable area and Arrange at its desired size give it a
                // size before PrintVisual renders it.
                label.Measure(pageSize);
                label.Arrange(new Rect(0, 0, label.DesiredSize.Width, label.DesiredSize.Height));

                // تسمية المهمة
                string jobName = "Barcode-" + product.ProductName;
                pd.PrintVisual(label, jobName);
            }
        }

        // --- زر فتح تسوية الجرد ---
        private void BtnOpenAdjustment_Click(object sender, RoutedEventArgs e)
        {
            // فتح نافذة بسرعة لغرض التسوية
            var win = new Window { Title = "تسوية الجرد" };
            win.Content = new StockAdjustmentView();
            win.Width = 900; win.Height = 650;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog blocks until the adjustment window closes, so the LoadData call below
            // reads balances that already include any adjustments.
            win.ShowDialog();

            // بعد الإغلاق، تحديث قائمة المنتجات لعرض الأرصدة الجديدة
            LoadData();
        }

    }
}
