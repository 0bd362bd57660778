/*
 * Runs the point-of-sale screen. It builds a cart from barcode scans, product-button clicks, scale
 * readings and typed weights, and prices each line by the selected customer's tier. The cart lives
 * in _cartItems with its sum cached in _grandTotal, so every cart change is followed by
 * CalculateTotal. A completed sale runs in one database transaction that writes the invoice,
 * payments, stock changes, shift totals and a balanced journal entry, then prints and starts a
 * background sync. Held bills, quotations, returns, withdrawals and customer payments take their
 * own paths, and a serial scale feeds weights from its own thread through a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Helpers;
using Jaltatec.Models;
using Jaltatec.Views;
using System.IO.Ports; // مكتبة الميزان
using System.Text.RegularExpressions;
namespace Jaltatec.Views
{
    public partial class POSView : UserControl
    {

        /// <summary>
        /// Lines shown in CartList. A product can have at most two lines, one for the base unit and
        /// one for the large unit, because AddToCart merges only on product and unit together.
        /// </summary>
        private ObservableCollection<CartItem> _cartItems = new ObservableCollection<CartItem>();
        /// <summary>
        /// Cached sum of the lines' totals. Only CalculateTotal sets it, and FinalizeSale, the
        /// quotation and the payment window read it. Any change to the cart must therefore be
        /// followed by CalculateTotal before one of those runs.
        /// </summary>
        private decimal _grandTotal = 0;
        /// <summary>
        /// Pseudo category IDs for the category bar. In LoadProducts, 0 skips the category filter
        /// and -1 keeps only favorite products. LoadCategories puts both ahead of the real
        /// categories.
        /// </summary>
        private const int CAT_ALL = 0;
        private const int CAT_FAVORITES = -1;
        /// <summary>
        /// Null when the scale is disabled in settings or the settings row is missing. If opening
        /// fails, the field stays assigned but the port is closed, and IsOpen is what the data
        /// handler and Unloaded check.
        /// </summary>
        private SerialPort? _scalePort;
        /// <summary>
        /// Zero means no reading is waiting. Product_Click takes a positive value and resets it to
        /// zero, so each reading goes to at most one cart line.
        /// </summary>
        private decimal _lastReadWeight = 0;
        // The scale's thread writes _lastReadWeight and the UI thread takes it, under this lock.
        private readonly object _weightLock = new object();

        public POSView()
        {
            InitializeComponent();

            // The handlers are wired before any data loads, so the customer selection that
            // LoadCustomersCombo sets already reaches CmbCustomers_SelectionChanged.
            this.Loaded += POSView_Loaded;
            this.Unloaded += POSView_Unloaded;
            this.PreviewKeyDown += POSView_PreviewKeyDown;
            this.cmbCustomers.SelectionChanged += CmbCustomers_SelectionChanged;

            // Initialize Scale and Load Data
            InitializeScale();
            // Categories load before customers. Setting the combo's SelectedIndex raises
            // SelectionChanged, and its handler reloads products for the selected category, which
            // by then is the favorites entry.
            LoadCategories();
            LoadCustomersCombo();
            // Loads favorites again. With the category bar on its first entry, this matches what
            // the customer handler already loaded.
            LoadProducts(CAT_FAVORITES);

            // The collection instance is bound once, so adds, removes and clears show without
            // rebinding. RefreshCart relies on this to redraw changed lines.
            CartList.ItemsSource = _cartItems;
            txtBarcode.Focus();
        }



        private void InitializeScale()
        {
            try
            {
                // The short-lived context only reads settings. The port outlives it and is closed
                // in POSView_Unloaded or HandleScaleDisconnection.
                using (var db = new OperaPosDbContext())
                {
                    var settings = db.AppSettings.FirstOrDefault();
                    // A missing settings row, a disabled scale or an empty port name leaves
                    // _scalePort null and shows no message.
                    if (settings == null || !settings.IsScaleEnabled || string.IsNullOrEmpty(settings.ScaleComPort))
                        return;

                    // Fixed line settings: 9600 baud, no parity, 8 data bits and one stop bit. The
                    // scale must be configured to match.
                    _scalePort = new SerialPort(settings.ScaleComPort, 9600, Parity.None, 8, StopBits.One);
                    // SerialPort raises DataReceived on a secondary thread, not the UI thread,
                    // which is why the weight is passed through _weightLock.
                    _scalePort.DataReceived += ScalePort_DataReceived;
                    _scalePort.Open();
                }
            }
            catch (Exception ex)
            {
                // An Open failure, such as a port that does not exist or is in use, ends here with
                // a warning. The screen still works without a scale.
                MessageBox.Show("فشل الاتصال بالميزان: \n" + ex.Message, "تنبيه الميزان", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The unit of a saved line is not stored, so a held bill's or quotation's line counts as
        /// large unit when its price equals the product's current LargeUnitSalePrice or its carton
        /// price for the given tier.
        /// </summary>
        private bool IsSavedAsLargeUnit(InvoiceDetail item, string customerTier) =>
            item.Product.HasLargeUnit && (item.UnitTestPrice == item.Product.LargeUnitSalePrice || item.UnitTestPrice == DeterminePrice(item.Product, true, customerTier));

        /// <summary>
        /// Returns the price of one base unit or one large unit for a tier; factor is the number of
        /// base units in a large unit, 1 when unset. Example with SalePrice 2, WholesalePrice 1.8,
        /// no LargeUnitSalePrice and LargeUnitConversion 12: Retail gives 2 or 24, Wholesale gives
        /// 1.8 or 21.6, and Distributor with no price of its own also gives 1.8 or 21.6.
        /// </summary>
        private decimal DeterminePrice(Product product, bool isLargeUnit, string customerTier)
        {
            decimal factor = product.LargeUnitConversion ?? 1;

            // 1. عميل قطاعي (سعر المستهلك)
            if (customerTier == "Retail")
            {
                if (!isLargeUnit) return product.SalePrice;
                // Retail has no separate carton price. It is the piece price times the conversion.
                return (product.SalePrice) * factor; // سعر بالكرتونة
            }

            // 2. عميل جملة (سعر الجملة)
            else if (customerTier == "Wholesale")
            {
                // Only this tier uses LargeUnitSalePrice. When that price is set, it replaces the
                // computed carton price outright.
                if (isLargeUnit)
                {
                    // إذا كان هناك سعر خاص للكرتونة جملة استخدمه، وإلا اضرب سعر الجملة في عدد الكرتونة
                    return product.LargeUnitSalePrice ?? ((product.WholesalePrice ?? product.SalePrice) * factor);
                }
                else
                {
                    return product.WholesalePrice ?? product.SalePrice;
                }
            }

            // 3. عميل موزع (سعر التوزيع)
            else if (customerTier == "Distributor")
            {
                // إذا لم يكن هناك سعر موزع يضبط كسعر جملة
                decimal basePrice = product.DistributorPrice ?? (product.WholesalePrice ?? product.SalePrice);

                // Distributor falls back to the wholesale price and then the retail price before
                // the factor is applied.
                if (!isLargeUnit) return basePrice;
                return basePrice * factor;
            }

            // Any other tier string gets the retail piece price, even when a large unit was asked
            // for, because isLargeUnit is not checked here.
            return product.SalePrice;
        }

        /// <summary>
        /// Reprices every cart line for the new customer's tier and reloads the product grid so its
        /// prices match. The cash entry with CustomerId 0 and a customer with no tier both count as
        /// Retail.
        /// </summary>
        private void CmbCustomers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string tier = "Retail";

            // 1. تحديد المستوى
            if (cmbCustomers.SelectedItem is Customer cust && cust.CustomerId > 0)
            {
                tier = cust.PriceTier ?? "Retail";
            }

            // 2. تحديث السلة
            if (_cartItems.Count > 0)
            {
                // Prices are read fresh from the database by product ID, and each line keeps its
                // quantity and unit. A line whose product is no longer found keeps its old price.
                using (var db = new OperaPosDbContext())
                {
                    foreach (var item in _cartItems)
                    {
                        var prod = db.Products.Find(item.ProductID);
                        if (prod != null)
                        {
                            item.Price = DeterminePrice(prod, item.IsLargeUnit, tier);
                        }
                    }
                }
                // Runs only when the cart had lines. An empty cart leaves _grandTotal as it was,
                // which is already 0 after any clear.
                CalculateTotal();
            }

            // 3. تحديث القائمة (عرض الأسعار)
            if (CategoriesList.SelectedItem is CategoryDisplay cat)
                LoadProducts(cat.CategoryID);
            else
                LoadProducts(CAT_FAVORITES);
        }


    
        // معالج أحداث الميزان
        private void ScalePort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the port's worker thread, so it touches no UI itself. ReadLine blocks until
            // a full line ending in the port's NewLine arrives. Only the locked field is shared
            // with the UI thread, and disconnection warnings go through the dispatcher.
            try
            {
                // After HandleScaleDisconnection disposes the port, IsOpen is false, so later
                // events stop here.
                if (_scalePort == null || !_scalePort.IsOpen) return;

                // قراءة السطر مرة واحدة فقط
                string rawData = _scalePort.ReadLine();

                // تنظيف البيانات وتحويلها لرقم
                string cleanNumber = Regex.Replace(rawData, @"[^0-9.]", "");

                // Every character except digits and dots is stripped first, so "ST,GS,+001.250kg"
                // becomes "001.250" and parses to 1.250. A minus sign is stripped too. A string
                // with two dots fails to parse and is dropped, which leaves the previous waiting
                // weight unchanged.
                if (decimal.TryParse(cleanNumber, out decimal weight))
                {
                    // The weight is held until a click on a product sold by weight uses it, and
                    // is never tied to one product.
                    lock (_weightLock) _lastReadWeight = weight; // تخزين الوزن في المتغير دون استهلاك البافر
                }
            }
            catch (TimeoutException)
            {
                // تجاهل خطأ انتهاء الوقت للقراءة بأمان
                // لا نقوم بإغلاق المنفذ هنا بسبب أن الميزان ربما أثمً إرسال الوزن ولكن البيانات وصلت ناقصة نوعاً
            }
            catch (IOException)
            {
                // معالجة انقطاع الكابل أو فصل الكهرباء عن الميزان
                HandleScaleDisconnection();
            }
            catch (UnauthorizedAccessException)
            {
                // معالجة فصل الكابل فجأة عن منفذ (USB) محاكی والذي ينتج عنه خطأ وصول غير مصرح
                HandleScaleDisconnection();
            }
            catch (Exception)
            {
                // تجاهل أي أخطاء أخرى غير متوقعة لمنع انهيار البرنامج
            }
        }

        /// <summary>
        /// Called from the port's thread on an I/O or access error. The port is closed and
        /// disposed, but the field keeps the object, so IsOpen reads false afterwards. Nothing in
        /// this class reopens it.
        /// </summary>
        private void HandleScaleDisconnection()
        {
            try
            {
                if (_scalePort != null)
                {
                    _scalePort.Close();
                    _scalePort.Dispose();
                }
            }
            catch { } // تجاهل أخطاء الإغلاق
            // Invoke runs the warning on the UI thread and blocks the serial thread until the box
            // is dismissed.
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show("⚠️ انقطع الاتصال بالميزان الإلكتروني!\n\nيرجى التأكد من توصيل الكابل وتشغيل الميزان، ثم أعد فتح شاشة المبيعات أو اضغط على زر (تحديث الميزان).", "تنبيه العتاد", MessageBoxButton.OK, MessageBoxImage.Warning);

            });
        }

        /// <summary>
        /// Fills the customer picker with active customers behind an unsaved cash entry whose
        /// CustomerId is 0. Every check in this view treats an ID of 0 as no customer.
        /// </summary>
        private void LoadCustomersCombo()
        {
            using (var db = new OperaPosDbContext())
            {
                var list = db.Customers.Where(c => c.IsActive == true).ToList();
                // نقطة البيع السريع كخيار افتراضي ثابت في النافذة، لكن يمكن إضافته للقائمة إن أردنا
                list.Insert(0, new Customer { CustomerId = 0, CustomerName = "عميل نقدي (كاش)" });

                cmbCustomers.ItemsSource = list;
                // Selecting the cash entry raises SelectionChanged, which reprices any cart lines
                // at Retail. BtnReceivePayment_Click also reloads through here, so a cart priced
                // for another customer goes back to retail prices.
                cmbCustomers.SelectedIndex = 0; // الافتراضي هو الكاش أو البيع السريع
            }
        }
        /// <summary>
        /// Handles the preview (tunnelling) event, so these keys work while focus is in any child
        /// control, such as the barcode box.
        /// </summary>
        private void POSView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                txtSearch.Focus();
                txtSearch.SelectAll(); // لتسهيل مسح النص القديم والبدء بالجديد
                e.Handled = true;
                return;
            }

            // Windows treats F10 as a system key, so WPF reports it as Key.System and puts the
            // real key in SystemKey. That is why both are checked.
            if (e.Key == Key.F10 || e.SystemKey == Key.F10)
            {
                // Passing null for sender and args works because BtnPay_Click reads neither.
                BtnPay_Click(null, null);
                e.Handled = true;
            }

        }



        /// <summary>
        /// WPF raises Loaded each time the view enters the visual tree, so the shift check and
        /// button visibility run on every load. The scale, by contrast, is opened only in the
        /// constructor.
        /// </summary>
        private void POSView_Loaded(object sender, RoutedEventArgs e)
        {
            // The shift check runs first, so a refused shift disables the view before focus is
            // set.
            CheckShiftStatus();
            // 1. التحقق من نظام العمل (Wholesale vs Retail)
            using (var db = new OperaPosDbContext())
            {
                var settings = db.AppSettings.FirstOrDefault();
                // With no settings row the screen runs in retail mode, which hides both quotation
                // buttons.
                if (settings != null && settings.IsWholesale)
                {
                    btnQuotation.Visibility = Visibility.Visible; // نظام الجملة يرى زر عرض السعر
                    btnShowQuotations.Visibility = Visibility.Visible;
                }
                else
                {
                    btnQuotation.Visibility = Visibility.Collapsed; // نظام التجزئة يرى الشاشة بدونه
                    btnShowQuotations.Visibility = Visibility.Collapsed;
                }
            }

            // 2. ضبط التركيز بذكاء
            // نستخدم Focus مرة واحدة فقط في النهاية لتجنب أخطاء Logical Tree
            this.Focus();
            txtBarcode.Focus();
        }

        // =========================================================
        // دالة الطباعة المخصصة للفواتير A4 والمستندات
        // =========================================================
        private void PrintA4Document(int invoiceId, string docType)
        {
            // Prints an invoice, delivery note or quotation already saved under invoiceId. The
            // printer is picked in the dialog each time, and cancelling prints nothing. Every
            // failure is shown as a warning and none is rethrown, so callers that saved first keep
            // their data.
            try
            {
                var printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    // 1. إنشاء الفاتورة وملء بياناتها
                    var docTemplate = new A4DocumentTemplate();
                    // The template loads its own data by ID, so the document must already be
                    // committed before this call.
                    docTemplate.LoadDocumentData(invoiceId, docType);

                    // 2. تحديد أبعاد الصفحة للطباعة (حجم A4 القياسي)
                    Size pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);

                    // 3. إجبار واجهة الفاتورة على الرسم قبل الإرسال للطابعة
                    docTemplate.Measure(pageSize);
                    docTemplate.Arrange(new Rect(new Point(0, 0), pageSize));

                    // 4. تحديد العنوان الذي سيظهر في قائمة الطابعات والعارض
                    string title = docType == "Quotation" ? "Quotation" : (docType == "DeliveryNote" ? "Delivery Note" : "Invoice");

                    // 5. الطباعة
                    printDialog.PrintVisual(docTemplate, $"{title} #{invoiceId}");
                }
            }
            catch (System.Printing.PrintQueueException pqEx)
            {
                // Printer faults are reported with the saved document number, so the user knows
                // the record exists even though nothing printed.
                MessageBox.Show($"عذراً، لا يمكن إتمام الطباعة.\nالطابعة غير متصلة أو لا يوجد بها ورق.\n\nتم حفظ المستند بنجاح برقم #{invoiceId}.\n\n(التفاصيل: {pqEx.Message})", "مشكلة في الطابعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show("يوجد مشكلة في تعريف الطابعة الافتراضية في نظام الويندوز. تم حفظ المستند.", "تنبيه الطابعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل الطباعة: " + ex.Message, "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Does nothing when no user is logged in. Otherwise it asks for a shift to be opened, and
        /// a cancelled dialog disables the whole view. Nothing in this class enables it again.
        /// </summary>
        private void CheckShiftStatus()
        {
            if (App.CurrentUser == null) return;
            if (!ShiftManager.HasOpenShift(App.CurrentUser.UserId))
            {
                OpenShiftWindow win = new OpenShiftWindow();
                if (win.ShowDialog() != true)
                {
                    MessageBox.Show("عذراً، لا يمكن البيع بدون فتح وردية عمل.", "تنبيه");
                    this.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Builds the category bar with favorites first, then all products, then the real
        /// categories in database order. Selecting index 0 makes favorites the starting view.
        /// </summary>
        private void LoadCategories()
        {
            using (var db = new OperaPosDbContext())
            {
                var cats = db.Categories.Select(c => new CategoryDisplay
                {
                    CategoryID = c.CategoryId,
                    CategoryName = c.CategoryName
                }).ToList();

                var specialCats = new List<CategoryDisplay>();
                specialCats.Add(new CategoryDisplay { CategoryID = CAT_FAVORITES, CategoryName = "⭐ المفضلة" });
                specialCats.Add(new CategoryDisplay { CategoryID = CAT_ALL, CategoryName = "كل المنتجات" });

                specialCats.AddRange(cats);

                CategoriesList.ItemsSource = specialCats;

                CategoriesList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows products that have stock, are composite or are services, filtered by category
        /// and by name when a search is given, priced for the current tier in the base unit.
        /// </summary>
        private void LoadProducts(int categoryId, string searchText = null)
        {
            // 1. تحديد مستوى العميل الحالي
            string priceTier = "Retail"; // الافتراضي
            // Uses the same tier rule as AddToCart and the customer handler: no selection, the
            // cash entry or a missing tier all mean Retail.
            if (cmbCustomers.SelectedItem is Customer cust && cust.CustomerId > 0)
            {
                priceTier = cust.PriceTier ?? "Retail";
            }

            using (var db = new OperaPosDbContext())
            {
                // 2. جلب المنتجات (الاستعلام الأساسي)
                var query = db.Products
                    .Where(p => (p.CurrentStock > 0 || p.IsComposite == true || p.IsService == true));

                // 3. تطبيق فلتر التصنيف
                if (categoryId == CAT_FAVORITES) // المفضلة
                {
                    // An out-of-stock product stays hidden even when it is a favorite, unless it
                    // is composite or a service.
                    query = query.Where(p => p.IsFavorite == true);
                }
                else if (categoryId != CAT_ALL) // حسب التصنيف
                {
                    query = query.Where(p => p.CategoryId == categoryId);
                }

                // تنفيذ الاستعلام وجلب البيانات إلى الذاكرة
                var productsList = query.ToList();
                // A name search filters in memory, since IsMatch cannot be translated to SQL.
                if (searchText != null) productsList = productsList.Where(p => IsMatch(p.ProductName.ToLower(), searchText)).ToList();

                // 4. المعالجة الذكية للأسعار
                var displayList = new List<POSProductDisplay>();

                // Grid prices are always for the base unit. A large unit is priced only when a
                // carton barcode is scanned or a carton line is increased.
                foreach (var p in productsList)
                {
                    // استخدام الدالة الموحدة لحساب السعر والكمية
                    // (نمرر false لأننا نريد عرض السعر الأساسي للمنتج في الشبكة، وليس سعر الكرتونة)
                    decimal calculatedPrice = DeterminePrice(p, false, priceTier);

                    // The grid item holds display data only. Product_Click reads an ID from the
                    // button's Tag and reloads the full product.
                    displayList.Add(new POSProductDisplay
                    {
                        ProductId = p.ProductId,
                        ProductName = p.ProductName,
                        ImagePath = p.ImagePath,
                        ButtonColor = p.ButtonColor,

                        // تخزين خصائص المنتج
                        IsComposite = p.IsComposite,
                        IsService = p.IsService ?? false,

                        // السعر المعروض للعميل (مخرج من الدالة الموحدة)
                        DisplayPrice = calculatedPrice
                    });
                }

                // 5. عرض النتائج
                ProductsGrid.ItemsSource = displayList;
            }
        }


        /// <summary>
        /// Reloads with no search text, so picking a category replaces search results in the grid
        /// even while text remains in txtSearch.
        /// </summary>
        private void CategoriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoriesList.SelectedItem is CategoryDisplay selectedCat)
            {
                LoadProducts(selectedCat.CategoryID);
            }
        }

        /// <summary>
        /// Adds one clicked product. A weighed product takes the waiting scale reading or a typed
        /// weight, and any other product is added as one base unit. A missing or non-integer Tag,
        /// or an ID no longer in the database, does nothing.
        /// </summary>
        private void Product_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null && int.TryParse(btn.Tag.ToString(), out int id))
            {
                using (var db = new OperaPosDbContext())
                {
                    var product = db.Products.Find(id);

                    if (product != null)
                    {
                        // 1. هل الميزان متصل وتم قراءة وزن؟ (أولوية قصوى للأصناف الموزونة)
                        // The weight is read and cleared in one step, so a reading is not used
                        // twice and one that arrives meanwhile is not lost.
                        decimal scaleWeight = 0;
                        if (product.IsComposite || product.IsVariableWeight) lock (_weightLock) { scaleWeight = _lastReadWeight; _lastReadWeight = 0; }
                        // For any product that is not weighed, scaleWeight stays 0 and the waiting
                        // reading is left for the next weighed product.
                        if (scaleWeight > 0)
                        {
                            // A positive scale weight goes to the next product sold by weight, the
                            // kind that would otherwise ask for a manual weight below.
                            AddToCart(product, scaleWeight);
                            return;
                        }

                        // 2. إذا كان المنتج المجمع يتطلب وزناً يدوياً (مثل أكياس التوابل)
                        if (product.IsComposite || product.IsVariableWeight)
                        {
                            // A cancelled or closed prompt returns 0, so nothing is added.
                            decimal manualWeight = PromptForManualWeight(product.ProductName);
                            if (manualWeight > 0) AddToCart(product, manualWeight);
                        }
                        else
                        {
                            // 3. منتج عادي (قطعة واحدة)
                            AddToCart(product);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shows a modal dialog built in code and returns the typed weight, or 0 when it closes
        /// without a valid entry. The click handler captures enteredWeight, and the method reads it
        /// after ShowDialog returns.
        /// </summary>
        private decimal PromptForManualWeight(string productName)
        {
            Window inputWindow = new Window
            {
                Title = "إدخال الوزن يدوياً",
                Width = 350,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#1E1E1E"),
                FlowDirection = FlowDirection.RightToLeft,
                ResizeMode = ResizeMode.NoResize
            };

            var stack = new StackPanel { Margin = new Thickness(20) };
            var lbl = new TextBlock
            {
                Text = $"أدخل الوزن المطلوب لـ ({productName})\n(مثال: 0.250 لربع كيلو، أو 1.5):",
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 15),
                FontFamily = new System.Windows.Media.FontFamily("Tajawal"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };

            var txtInput = new TextBox
            {
                FontSize = 24,
                Height = 60,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#252525"),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF6B00"),
                BorderThickness = new Thickness(1)
            };

            var btnOk = new Button
            {
                Content = "تأكيد الإضافة ➕",
                Height = 45,
                Margin = new Thickness(0, 15, 0, 0),
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#00C851"),
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily("Tajawal"),
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };

            decimal enteredWeight = 0;
            btnOk.Click += (s, ev) =>
            {
                // TryParse uses the current culture's decimal separator. Zero, negative numbers
                // and text keep the dialog open with a warning.
                if (decimal.TryParse(txtInput.Text, out decimal w) && w > 0)
                {
                    enteredWeight = w;
                    // Setting DialogResult on a modal window closes it and makes ShowDialog return
                    // true.
                    inputWindow.DialogResult = true;
                }
                else
                {
                    MessageBox.Show("الرجاء إدخال رقم صحيح أكبر من الصفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtInput.Focus();
                    txtInput.SelectAll();
                }
            };

            // Enter in the box runs the same validation as the button by raising its Click event.
            txtInput.KeyDown += (s, ev) => { if (ev.Key == Key.Enter) btnOk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };

            stack.Children.Add(lbl);
            stack.Children.Add(txtInput);
            stack.Children.Add(btnOk);
            inputWindow.Content = stack;

            // Focus is set on Loaded because the box cannot take keyboard focus before the window
            // is shown.
            inputWindow.Loaded += (s, ev) => { txtInput.Focus(); };

            if (inputWindow.ShowDialog() == true)
                return enteredWeight;

            return 0;
        }
        /// <summary>
        /// Releases the port when the view leaves the tree. Only the constructor opens it, so a
        /// view that loads again after this gets no scale readings.
        /// </summary>
        private void POSView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_scalePort != null && _scalePort.IsOpen)
            {
                _scalePort.Close();
                _scalePort.Dispose();
            }
        }
        /// <summary>
        /// On Enter, the scanned code is tried first as a weight label and then as a piece or
        /// carton barcode, and any product found is added. The box is cleared in every outcome,
        /// including a not-found message.
        /// </summary>
        private void TxtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(txtBarcode.Text))
            {
                string scannedCode = txtBarcode.Text.Trim();

                using (var db = new OperaPosDbContext())
                {
                    // 1. فحص الأوزان (Variable Weight Barcodes: EAN-13)
                    // معادلة EAN-13 للأوزان: 21 (أو 20) XXXXX WWWWW C
                    if (scannedCode.Length == 13 && (scannedCode.StartsWith("21") || scannedCode.StartsWith("20")))
                    {
                        // The item code is the five digits after the prefix, the next five are the
                        // weight in thousandths, and the last digit is not checked. Example:
                        // 2100123012504 gives item code 00123 and weight 01250 / 1000 = 1.25.
                        string itemCode = scannedCode.Substring(2, 5);
                        // decimal.Parse throws if those five characters are not a number.
                        decimal weight = decimal.Parse(scannedCode.Substring(7, 5)) / 1000;
                        // The product's Barcode must hold the five-digit code with its leading
                        // zeros. If no product matches, the full 13-digit code is tried below as
                        // an ordinary barcode.
                        var wProduct = db.Products.FirstOrDefault(p => p.Barcode == itemCode);
                        if (wProduct != null)
                        {
                            // A weight label always adds base units, and the stock check in
                            // AddToCart applies to the weight.
                            AddToCart(wProduct, weight, false); // الباركود العام هو دائماً سعر الوحدة الأصغر
                            txtBarcode.Clear();
                            return;
                        }
                    }

                    // 2. البحث عن تطابق تام في الباركود (يدعم الصنف الواحد والكرتونة)
                    var product = db.Products.FirstOrDefault(p => p.Barcode == scannedCode ||
                                                                 (p.HasLargeUnit && p.LargeUnitBarcode == scannedCode));

                    if (product != null)
                    {
                        // هل الباركود الممسوح تابع للكرتونة؟
                        bool isThisLargeUnit = product.HasLargeUnit && product.LargeUnitBarcode == scannedCode;

                        // A carton barcode adds one carton, which AddToCart counts as
                        // LargeUnitConversion base units for the stock check.
                        AddToCart(product, 1, isThisLargeUnit);
                        txtBarcode.Clear();
                    }
                    else
                    {
                        MessageBox.Show("المنتج غير موجود");
                        txtBarcode.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Adds qty of one unit of a product to the cart. Stock is checked in base units across all
        /// the product's lines. Example: with CurrentStock 30 and a carton line of 2 × 12 already
        /// in the cart, one more piece needs 25 and passes, but one more carton needs 36 and is
        /// refused. Composite products skip the check, and so do services whose IsService is true
        /// (not null).
        /// </summary>
        private void AddToCart(Product product, decimal qty = 1, bool isLargeUnit = false)
        {
            string tier = "Retail"; // الافتراضي

            // تحديد المستوى بناءً على اختيار العميل
            if (cmbCustomers.SelectedItem is Customer cust && cust.CustomerId > 0)
            {
                tier = cust.PriceTier ?? "Retail";
            }

            // 2. حساب الكمية الفعلية وموازنة المخزن
            decimal factor = isLargeUnit ? (product.LargeUnitConversion ?? 1) : 1;
            // actualQty is used only for the stock check. The line stores qty in its own unit.
            decimal actualQty = qty * factor;

            if (!product.IsComposite && product.IsService != true)
            {
                // حساب ما هو موجود بالسلة حالياً (بالوحدة الصغرى)
                decimal existingQty = _cartItems
                    .Where(i => i.ProductID == product.ProductId)
                    .Sum(i => i.Quantity * i.ConversionFactor);

                if (product.CurrentStock < existingQty + actualQty)
                {
                    MessageBox.Show($"الكمية لا تكفي في المخزن!\nالمتبقي: {product.CurrentStock} (بالوحدة الصغرى)", "تنبيه المخزون", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            decimal price = DeterminePrice(product, isLargeUnit, tier);

            // Lines merge only on the same product and the same unit, so pieces and cartons of one
            // product stay on separate lines.
            var item = _cartItems.FirstOrDefault(i => i.ProductID == product.ProductId && i.IsLargeUnit == isLargeUnit);

            if (item != null)
            {
                // A merged line keeps its existing price. Only a new line gets the price computed
                // above.
                item.Quantity += qty;
                // RefreshCart re-adds the same objects so the list redraws the changed quantity.
                RefreshCart(); // لتحديث الحسابات
            }
            else
            {
                // When the product has no unit name, a fixed default label is used.
                _cartItems.Add(new CartItem
                {
                    ProductID = product.ProductId,
                    ProductName = product.ProductName,
                    IsLargeUnit = isLargeUnit,
                    ConversionFactor = factor,
                    UnitName = isLargeUnit ? (product.LargeUnitName ?? "كرتونة") : (string.IsNullOrWhiteSpace(product.BaseUnitName) ? "قطعة" : product.BaseUnitName),
                    Price = price,
                    CostPrice = product.PurchasePrice,
                    Quantity = qty
                });
            }

            CalculateTotal();
        }


        /// <summary>
        /// Clears the collection and re-adds the same CartItem objects in the same order, which
        /// makes the bound list rebuild its rows. No line is copied or changed.
        /// </summary>
        private void RefreshCart()
        {
            var temp = _cartItems.ToList();
            _cartItems.Clear();
            foreach (var i in temp) _cartItems.Add(i);
        }

        /// <summary>
        /// Adds one more of the clicked line's unit through AddToCart, so the stock check runs and
        /// that unit's line grows. The product ID comes from the button's Tag, which must be a
        /// boxed int for the cast to work.
        /// </summary>
        private void BtnIncrease_Click(object sender, RoutedEventArgs e)
        {
            int id = (int)((Button)sender).Tag;
            // The clicked line is the button's data item, so a product's piece and carton lines
            // are told apart.
            var item = ((Button)sender).DataContext as CartItem;
            if (item != null)
            {
                using (var db = new OperaPosDbContext())
                {
                    var product = db.Products.Find(id);
                    if (product != null) AddToCart(product, 1, item.IsLargeUnit);
                }
            }
        }

        /// <summary>
        /// Takes one unit off the clicked line, or removes the line when its quantity is 1 or less.
        /// A weighed line of 0.25 is removed at once rather than going to -0.75. Each change is
        /// logged through SecurityManager with the line's price or total.
        /// </summary>
        private void BtnDecrease_Click(object sender, RoutedEventArgs e)
        {
            // The clicked line, not the product's first line.
            var item = ((Button)sender).DataContext as CartItem;
            if (item != null)
            {
                if (item.Quantity > 1)
                {
                    item.Quantity--;
                    RefreshCart();
                    SecurityManager.LogActivity("ItemQuantityDecreased", "إنقاص كمية: " + item.ProductName, item.Price);
                }
                else
                {
                    SecurityManager.LogActivity("ItemRemoved", "حذف صنف من السلة: " + item.ProductName, item.Total);
                    _cartItems.Remove(item);
                }
                CalculateTotal();
            }
        }

        /// <summary>
        /// The log records the number of lines, not units, and the total before clearing. An empty
        /// cart is cleared without a log entry.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems.Count > 0)
            {
                SecurityManager.LogActivity("CartCleared", $"إلغاء فاتورة بالكامل ({_cartItems.Count} أصناف)", _grandTotal);
            }
            _cartItems.Clear();
            CalculateTotal();
        }

        /// <summary>
        /// Recomputes _grandTotal from each line's Total and shows it with the app's currency
        /// symbol. The quotation button is enabled only for a positive total, so an empty cart
        /// cannot be quoted.
        /// </summary>
        private void CalculateTotal()
        {
            _grandTotal = _cartItems.Sum(i => i.Total);
            txtTotalAmount.Text = $"{App.CurrencySymbol} {_grandTotal:N2}";
            if (_grandTotal > 0) { btnQuotation.IsEnabled = true; btnQuotation.Opacity = 1.0; }
            else { btnQuotation.IsEnabled = false; btnQuotation.Opacity = 0.5; }
        }

        /// <summary>
        /// Checks that the cart has lines, that a shift is open and, in wholesale mode, that a real
        /// customer is chosen. The payment window then returns either a payment split with currency
        /// details or a request to hold the bill, and both go to FinalizeSale.
        /// </summary>
        private void OpenPaymentWindow()
        {
            if (_cartItems.Count == 0) { MessageBox.Show("السلة فارغة!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // With no current shift, the user is asked to open one and the sale still stops, so
            // paying takes another click.
            if (ShiftManager.CurrentShift == null) { MessageBox.Show("لا توجد وردية مفتوحة.", "خطأ"); CheckShiftStatus(); return; }

            int customerId = 0;
            if (cmbCustomers.SelectedItem is Customer c) customerId = c.CustomerId;
            // التحقق من قواعد نظام الجملة
            using (var db = new OperaPosDbContext())
            {
                var settings = db.AppSettings.FirstOrDefault();
                if (settings != null && settings.IsWholesale && customerId == 0)
                {
                    MessageBox.Show("في نظام البيع بالجملة، يجب اختيار (اسم العميل) لإصدار الفاتورة بشكل رسمي.", "تنبيه قانوني", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cmbCustomers.Focus(); // نقل المؤشر لتحديد العميل
                    return;
                }
            }

            // The window receives the total before discount. The discount it returns is passed to
            // FinalizeSale separately.
            PaymentWindow payWin = new PaymentWindow(_grandTotal, customerId);

            if (payWin.ShowDialog() == true)
            {
                // A held bill saves no payment and no discount, in local currency at rate 1. Any
                // other ActionType, or a cancelled window, leaves the cart unchanged.
                if (payWin.ActionType == "Pay")
                    FinalizeSale(payWin.CashPaid, payWin.CardPaid, payWin.CreditPaid, payWin.DiscountAmount, customerId, "Completed", payWin.SelectedCurrencyCode, payWin.ExchangeRateUsed, payWin.ForeignAmountPaid);
                else if (payWin.ActionType == "Hold")
                    FinalizeSale(0, 0, 0, 0, customerId, "Held", "LOCAL", 1, 0);
            }
        }

        private void BtnShowQuotations_Click(object sender, RoutedEventArgs e)
        {
            var win = new QuotationsListWindow();
            // An ID of 0 or less means no quotation was picked.
            if (win.ShowDialog() == true && win.SelectedQuotationId > 0)
            {
                LoadQuotationIntoCart(win.SelectedQuotationId);
            }
        }

        /// <summary>
        /// Saves the cart as one invoice in a single transaction. "Completed" also takes stock,
        /// records payments and shift totals and posts a journal entry, while "Held" writes only
        /// the header and details. Printing, marking the shift unsynced, the background sync and
        /// clearing the cart all happen after commit, so a failure leaves the cart for another try.
        /// </summary>
        private void FinalizeSale(decimal cashAmount, decimal cardAmount, decimal creditAmount, decimal discountAmount, int customerId, string status, string currencyCode = "LOCAL", decimal exchangeRate = 1.0m, decimal foreignAmount = 0)
        {
            using (var db = new OperaPosDbContext())
            {
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Accounts are found by fixed code. If a lookup returns null and its line
                        // is posted below, the dereference throws inside the try, and the whole
                        // sale is rolled back.
                        var accCash = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
                        var accBank = db.Accounts.FirstOrDefault(a => a.AccountCode == "1120");
                        var accSales = db.Accounts.FirstOrDefault(a => a.AccountCode == "4100");
                        var accCOGS = db.Accounts.FirstOrDefault(a => a.AccountCode == "5100");
                        var accInventory = db.Accounts.FirstOrDefault(a => a.AccountCode == "1150");
                        var accCustomer = db.Accounts.FirstOrDefault(a => a.AccountCode == "1130");
                        var accDiscountAllowed = db.Accounts.FirstOrDefault(a => a.AccountCode == "4410");

                        // The discount account is created on first use under its parent code, and
                        // a missing parent leaves ParentAccountId null. This save is inside the
                        // transaction, so a later failure also undoes the new account.
                        if (accDiscountAllowed == null && discountAmount > 0)
                        {
                            var parent = db.Accounts.FirstOrDefault(a => a.AccountCode == "4400");
                            accDiscountAllowed = new Account { AccountCode = "4410", AccountName = "خصومات مسموح بها", AccountType = "Contra Revenue", Level = 3, ParentAccountId = parent?.AccountId, Balance = 0 };
                            db.Accounts.Add(accDiscountAllowed);
                            db.SaveChanges();
                        }

                        var invoice = new InvoiceHeader
                        {
                            TransactionType = "Sale",
                            InvoiceDate = DateTime.Now,
                            TotalAmount = _grandTotal,
                            DiscountAmount = discountAmount,
                            UserId = App.CurrentUser.UserId,
                            Status = status,
                            CustomerId = customerId > 0 ? customerId : (int?)null,
                            Notes = status == "Held" ? "فاتورة معلقة" : (discountAmount > 0 ? $"مبيعات (خصم {discountAmount})" : "مبيعات عامة")
                        };
                        db.InvoiceHeaders.Add(invoice);
                        // Saving here gives the header its generated InvoiceId, which the details,
                        // payments and journal entry need.
                        db.SaveChanges();

                        decimal totalInvoiceCost = 0;

                        // Each line saves the quantity and price of its own unit, but not the unit
                        // itself. That is why IsSavedAsLargeUnit later reads the unit back from
                        // the price.
                        foreach (var item in _cartItems)
                        {
                            var detail = new InvoiceDetail
                            {
                                InvoiceId = invoice.InvoiceId,
                                ProductId = item.ProductID,
                                Quantity = item.Quantity,
                                UnitTestPrice = item.Price,
                                TotalPrice = item.Total
                            };
                            db.InvoiceDetails.Add(detail);

                            var productInDb = db.Products.Find(item.ProductID);
                            // Only a completed sale changes stock; a held bill takes it when it is paid.
                            if (productInDb != null && status == "Completed")
                            {
                                // Stock moves in base units, so 3 cartons of 12 take 36.
                                decimal qtyToDeduct = item.Quantity * (item.ConversionFactor);

                                if (productInDb.IsComposite == true)
                                {
                                    var components = db.ProductComponent.Where(pc => pc.ParentProductId == productInDb.ProductId).ToList();
                                    foreach (var comp in components)
                                    {
                                        var rawMat = db.Products.Find(comp.ChildProductId);
                                        if (rawMat != null)
                                        {
                                            // Each component is taken by its need per parent base
                                            // unit times that count; a need of 0.2 for 5 units
                                            // takes 1. Cost is summed from the components'
                                            // purchase prices, not from the composite's own price.
                                            decimal consume = comp.QuantityNeeded * qtyToDeduct;
                                            rawMat.CurrentStock = rawMat.CurrentStock - consume;
                                            totalInvoiceCost += (rawMat.PurchasePrice * consume);
                                        }
                                    }
                                }
                                else
                                {
                                    // No floor is applied here. The only stock check is the one
                                    // AddToCart ran when the line was added.
                                    productInDb.CurrentStock = productInDb.CurrentStock - qtyToDeduct;
                                    totalInvoiceCost += (productInDb.PurchasePrice * qtyToDeduct);
                                }
                            }
                        }

                        // A held bill gets no payment rows, shift totals or journal entry. Only
                        // the header and the details above are written for it.
                        if (status == "Completed")
                        {
                            var entry = new JournalEntry { EntryDate = DateTime.Now, Description = $"مبيعات فاتورة #{invoice.InvoiceId}", ReferenceId = invoice.InvoiceId, ReferenceType = "Invoice_Sale" };
                            db.JournalEntries.Add(entry);
                            // Saved first so the entry has an EntryId for its lines.
                            db.SaveChanges();

                            // 💱 حسابات مبيعات علمية: ربح وخسارة فروقات العملة عند تحصيل العملات الأجنبية
                            decimal invoiceNetTotal = _grandTotal - discountAmount;
                            // Positive when more was paid than the net total. Example: total 100
                            // and discount 10 give a net of 90. A local payment of 100 leaves a
                            // difference of 10, which is taken off cash below as change, so 90
                            // cash is recorded. In a foreign currency the same 10 stays and is
                            // credited as an exchange gain.
                            decimal exchangeDiff = (cashAmount + cardAmount + creditAmount) - invoiceNetTotal;

                            //  فواتير البيع تنتهي بعملة محلية: أي فرق فائدة/خسارة عملة يجب أن يصبح مستغرقاً من النقدية أو البنك فقط
                            if (currencyCode == "LOCAL" && exchangeDiff > 0)
                            {
                                // The overpayment is taken from cashAmount alone, whichever
                                // methods made up the payment.
                                cashAmount -= exchangeDiff;
                                exchangeDiff = 0;
                            }

                            // تسجيل الدفعات
                            if (cashAmount > 0) db.InvoicePayments.Add(new InvoicePayment { InvoiceId = invoice.InvoiceId, PaymentMethod = "Cash", Amount = cashAmount, PaymentDate = DateTime.Now, CurrencyCode = currencyCode, ExchangeRate = exchangeRate, ForeignAmount = foreignAmount });
                            if (cardAmount > 0) db.InvoicePayments.Add(new InvoicePayment { InvoiceId = invoice.InvoiceId, PaymentMethod = "Card", Amount = cardAmount, PaymentDate = DateTime.Now });
                            if (creditAmount > 0) db.InvoicePayments.Add(new InvoicePayment { InvoiceId = invoice.InvoiceId, PaymentMethod = "Credit", Amount = creditAmount, PaymentDate = DateTime.Now });

                            // Shift totals take the cash kept, after the change above is taken off.
                            var ws = db.WorkShifts.Find(ShiftManager.CurrentShift.ShiftId);
                            // Credit payments do not change the shift totals.
                            if (ws != null) { ws.TotalCashSales += cashAmount; ws.TotalCardSales += cardAmount; }

                            // Debits are cash, card, credit and discount; credits are gross sales
                            // plus any gain. With 90 paid plus a discount of 10, the debits of 100
                            // match the sales credit of 100. A difference adds a gain credit or a
                            // loss debit of the same size, so the entry still balances.
                            if (cashAmount > 0) db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accCash.AccountId, Debit = cashAmount, Credit = 0 });
                            if (cardAmount > 0) db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accBank.AccountId, Debit = cardAmount, Credit = 0 });
                            // Only the credit line carries the customer's ID.
                            if (creditAmount > 0) db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accCustomer.AccountId, CustomerId = customerId, Debit = creditAmount, Credit = 0, Description = $"آجل لفاتورة #{invoice.InvoiceId}" });

                            if (discountAmount > 0)
                            {
                                db.JournalEntryLines.Add(new JournalEntryLine
                                {
                                    EntryId = entry.EntryId,
                                    AccountId = accDiscountAllowed.AccountId,
                                    Debit = discountAmount,
                                    Credit = 0
                                });
                            }

                            // Sales are credited at the gross total, and the discount is debited
                            // separately above.
                            db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accSales.AccountId, Debit = 0, Credit = _grandTotal });

                            // 💱 فروقات العملة في المبيعات: فائدة عملة (دخل آخر) أو خسارة عملة (مصروف تشغيل)
                            if (exchangeDiff > 0)
                            {
                                // Created on first use inside the same transaction, like the
                                // discount account.
                                var accExchangeGain = db.Accounts.FirstOrDefault(a => a.AccountCode == "4310");
                                if (accExchangeGain == null)
                                {
                                    var parent = db.Accounts.FirstOrDefault(a => a.AccountCode == "4300");
                                    accExchangeGain = new Account { AccountCode = "4310", AccountName = "أرباح فروق عملة", AccountType = "Revenue", Level = 3, ParentAccountId = parent?.AccountId, Balance = 0 };
                                    db.Accounts.Add(accExchangeGain);
                                    db.SaveChanges();
                                }
                                db.JournalEntryLines.Add(new JournalEntryLine
                                {
                                    EntryId = entry.EntryId,
                                    AccountId = accExchangeGain.AccountId,
                                    Debit = 0,
                                    Credit = exchangeDiff,
                                    Description = "أرباح فروق عملة فاتورة مبيعات"
                                });
                            }
                            else if (exchangeDiff < 0)
                            {
                                // A negative difference is debited as an exchange loss, so the
                                // entry still balances. Like the gain account, the loss account
                                // is created on first use.
                                var accExchangeLoss = db.Accounts.FirstOrDefault(a => a.AccountCode == "5510");
                                if (accExchangeLoss == null)
                                {
                                    var parent = db.Accounts.FirstOrDefault(a => a.AccountCode == "5500");
                                    accExchangeLoss = new Account { AccountCode = "5510", AccountName = "خسائر فروقات عملة", AccountType = "Expense", Level = 3, ParentAccountId = parent?.AccountId, Balance = 0 };
                                    db.Accounts.Add(accExchangeLoss);
                                    db.SaveChanges();
                                }
                                if (accExchangeLoss != null)
                                {
                                    db.JournalEntryLines.Add(new JournalEntryLine
                                    {
                                        EntryId = entry.EntryId,
                                        AccountId = accExchangeLoss.AccountId,
                                        Debit = Math.Abs(exchangeDiff),
                                        Credit = 0,
                                        Description = "خسائر فروق عملة فاتورة مبيعات"
                                    });
                                }
                            }

                            // The cost lines are always written, with 0 when nothing had a cost.
                            db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accCOGS.AccountId, Debit = totalInvoiceCost, Credit = 0 });
                            db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accInventory.AccountId, Debit = 0, Credit = totalInvoiceCost });
                        }

                        // A single save writes all details, stock changes, payments and lines, and
                        // then the transaction commits. Nothing above is permanent until this
                        // point.
                        db.SaveChanges();
                        transaction.Commit();

                        // التحقق من نوع العميل (Wholesale vs Retail) للطباعة
                        if (status == "Completed")
                        {
                            // Printing runs after commit, and both print methods catch their own
                            // errors, so a printer fault cannot undo the saved sale.
                            var settings = db.AppSettings.FirstOrDefault();
                            if (settings != null && settings.IsWholesale)
                            {
                                // فتح نافذة اختيار الطباعة العملاقة
                                var printWin = new PrintOptionsWindow();
                                if (printWin.ShowDialog() == true)
                                {
                                    if (printWin.PrintInvoice)
                                        PrintA4Document(invoice.InvoiceId, "Invoice"); // أو تمرير نفس الـ DocType المناسب
                                    if (printWin.PrintDeliveryNote)
                                        PrintA4Document(invoice.InvoiceId, "DeliveryNote");
                                }
                            }
                            else
                            {
                                // الإيصال الحراري التقليدي للتجزئة
                                var printList = _cartItems.ToList();
                                // PrintReceipt takes a List, so the cart is copied into one.
                                PrintReceipt(invoice.InvoiceId, invoice.InvoiceDate.Value, printList, _grandTotal, discountAmount);
                                // Only the retail path shows a success message. The wholesale path
                                // ends with its print choice.
                                MessageBox.Show("تمت العملية بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        else
                        {
                            MessageBox.Show("تم تعليق الفاتورة.", "تعليق", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        // تحديث حالة المزامنة للوردية
                        if (ShiftManager.CurrentShift != null)
                        {
                            // A separate context clears the shift's IsSynced flag after the
                            // commit.
                            using (var dbUpdate = new OperaPosDbContext())
                            {
                                var shiftToUpdate = dbUpdate.WorkShifts.Find(ShiftManager.CurrentShift.ShiftId);
                                if (shiftToUpdate != null)
                                {
                                    shiftToUpdate.IsSynced = false;
                                    dbUpdate.SaveChanges();
                                }
                            }
                        }

                        // مزامنة في الخلفية
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            // The sync runs in a thread-pool task that is never awaited, and any
                            // exception it throws is swallowed, so a failed sync shows nothing.
                            try
                            {
                                await new Jaltatec.Services.DataSyncService().SyncUnsavedDataAsync();
                            }
                            catch { }
                        });                        

                        _cartItems.Clear();
                        CalculateTotal();
                        // The picker resets to cash while the cart is empty, so no lines are
                        // repriced and the product grid reloads at retail prices.
                        cmbCustomers.SelectedIndex = 0;
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes every save made in this transaction, including accounts
                        // created on first use.
                        transaction.Rollback();
                        MessageBox.Show("حدث خطأ: \n" + ex.Message, "خطأ");
                    }
                }
            }
        }

        private void BtnPay_Click(object sender, RoutedEventArgs e)
        {
            OpenPaymentWindow();
        }

        /// <summary>
        /// Card payment opens the same window as cash. The split between methods is chosen there.
        /// </summary>
        private void BtnCardPay_Click(object sender, RoutedEventArgs e)
        {
            OpenPaymentWindow();
        }

        /// <summary>
        /// Prints a receipt on the printer named in settings, or on one picked in the dialog when
        /// that name is empty or unknown. Cancelling the dialog returns before the cash drawer call
        /// and before printing.
        /// </summary>
        private void PrintReceipt(int invoiceId, DateTime invoiceDate, List<CartItem> items, decimal subTotal, decimal discount)
        {
            try
            {
                PrintDialog printDialog = new PrintDialog();

                bool printerFound = false;
                var defaultPrinterName = Jaltatec.Properties.Settings.Default.DefaultPrinter;

                if (!string.IsNullOrEmpty(defaultPrinterName))
                {
                    try
                    {
                        // GetPrintQueue throws for an unknown name, and that case falls back to
                        // the dialog. The queue keeps its own handle, so the server is released here.
                        using var printServer = new System.Printing.LocalPrintServer();
                        printDialog.PrintQueue = printServer.GetPrintQueue(defaultPrinterName);
                        printerFound = true;
                    }
                    catch { printerFound = false; }
                }

                if (!printerFound)
                {
                    if (printDialog.ShowDialog() != true) return;
                }

                // Called with the queue's full name before the receipt is laid out, so it runs
                // even if printing later fails.
                CashDrawer.Open(printDialog.PrintQueue.FullName);

                var receiptTemplate = new ReceiptTemplate();
                string cashierName = App.CurrentUser != null ? App.CurrentUser.Username : "Admin";

                receiptTemplate.SetData(invoiceId, invoiceDate, cashierName, items, subTotal, discount);

                // The width comes from the printer and the height is unbounded, so the receipt is
                // as long as its content. It is then arranged at its own desired size.
                receiptTemplate.Measure(new Size(printDialog.PrintableAreaWidth, double.PositiveInfinity));
                receiptTemplate.Arrange(new Rect(new Point(0, 0), receiptTemplate.DesiredSize));

                printDialog.PrintVisual(receiptTemplate, $"Invoice #{invoiceId}");
            }
            catch (System.Printing.PrintQueueException pqEx)
            {
                MessageBox.Show($"عذراً، لا يمكن إتمام الطباعة.\nالطابعة غير متصلة أو لا يوجد بها ورق.\n\nتم حفظ الفاتورة بنجاح برقم #{invoiceId}، يمكنك طباعتها لاحقاً من سجل الفواتير.\n\n(التفاصيل: {pqEx.Message})", "مشكلة في الطابعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show("يوجد مشكلة في تعريف الطابعة الافتراضية في نظام الويندوز. تم حفظ الفاتورة بنجاح.", "تنبيه الطابعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل الطباعة: " + ex.Message + "\n\nتم حفظ الفاتورة بنجاح.", "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Loads a held bill into the cart, then deletes it from the database with its details and
        /// any payments. Paying later saves it as a new invoice. The user is asked first when the
        /// cart is not empty.
        /// </summary>
        private void BtnRetrieve_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems.Count > 0)
                if (MessageBox.Show("يوجد منتجات في السلة الحالية. استرجاع فاتورة سيمسح السلة الحالية.\nهل تريد المتابعة؟", "تنبيه", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) return;

            HeldInvoicesWindow win = new HeldInvoicesWindow();
            if (win.ShowDialog() == true)
            {
                var invoice = win.SelectedInvoice;
                if (invoice != null)
                {
                    _cartItems.Clear();
                    // The bill's customer is selected again while the cart is empty, as for a
                    // quotation, so the held prices below are kept.
                    if (invoice.CustomerId.HasValue) cmbCustomers.SelectedValue = invoice.CustomerId.Value;
                    // The tier the held bill was priced at, from its customer.
                    string tier;
                    // Find with 0 returns no customer, so a bill without one is read as Retail.
                    using (var db = new OperaPosDbContext()) tier = db.Customers.Find(invoice.CustomerId ?? 0)?.PriceTier ?? "Retail";
                    // Prices come from the saved lines, not from current product prices.
                    foreach (var item in invoice.InvoiceDetails)
                    {
                        // A carton line gets back its conversion for stock.
                        bool isLargeUnit = IsSavedAsLargeUnit(item, tier);
                        _cartItems.Add(new CartItem
                        {
                            ProductID = item.ProductId,
                            ProductName = item.Product.ProductName,
                            IsLargeUnit = isLargeUnit,
                            ConversionFactor = isLargeUnit ? (item.Product.LargeUnitConversion ?? 1) : 1,
                            UnitName = isLargeUnit ? (item.Product.LargeUnitName ?? "كرتونة") : (item.Product.BaseUnitName ?? "قطعة"),
                            Price = item.UnitTestPrice,
                            Quantity = item.Quantity,
                            CostPrice = item.Product.PurchasePrice
                        });
                    }
                    // The total is set before the database delete below.
                    CalculateTotal();

                    // Details and payments are removed before the header they point to, and one
                    // save applies all three, but only when the header is still found.
                    using (var db = new OperaPosDbContext())
                    {
                        var details = db.InvoiceDetails.Where(d => d.InvoiceId == invoice.InvoiceId).ToList();
                        if (details.Any()) db.InvoiceDetails.RemoveRange(details);
                        var payments = db.InvoicePayments.Where(p => p.InvoiceId == invoice.InvoiceId).ToList();
                        if (payments.Any()) db.InvoicePayments.RemoveRange(payments);
                        var headerToRemove = db.InvoiceHeaders.Find(invoice.InvoiceId);
                        if (headerToRemove != null) { db.InvoiceHeaders.Remove(headerToRemove); db.SaveChanges(); }
                    }
                    MessageBox.Show("تم استرجاع الفاتورة بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// After the shift is closed in its window, the user is logged out: the view is disabled,
        /// the current user is cleared, a login window opens and the main window closes. If the
        /// view is not hosted in MainWindow, only the disable happens.
        /// </summary>
        private void BtnCloseShift_Click(object sender, RoutedEventArgs e)
        {
            if (ShiftManager.CurrentShift == null) { MessageBox.Show("لا توجد وردية."); return; }
            CloseShiftWindow closeWin = new CloseShiftWindow();
            if (closeWin.ShowDialog() == true)
            {
                this.IsEnabled = false;
                if (Window.GetWindow(this) is MainWindow mainWin)
                {
                    App.CurrentUser = null;
                    new LoginWindow().Show();
                    mainWin.Close();
                }
            }
        }

        private void BtnWithdraw_Click(object sender, RoutedEventArgs e)
        {
            if (ShiftManager.CurrentShift == null) { MessageBox.Show("لا توجد وردية مفتوحة.", "تنبيه"); return; }
            AddExpenseWindowForCashir win = new AddExpenseWindowForCashir();
            if (win.ShowDialog() == true)
                RecordWithdrawal(win.Amount, win.Reason);
        }

        /// <summary>
        /// Posts a cash withdrawal as a journal entry that references the current shift, debiting
        /// the account in accDrawings and crediting cash by the same amount. It runs without a
        /// transaction, in two saves, and does not change the shift's cash totals.
        /// </summary>
        private void RecordWithdrawal(decimal amount, string reason)
        {
            using (var db = new OperaPosDbContext())
            {
                var accCash = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
                var accDrawings = db.Accounts.FirstOrDefault(a => a.AccountCode == "5340");

                // Both accounts must already exist. Unlike the sale path, none is created here.
                if (accCash == null || accDrawings == null) { MessageBox.Show("تأكد من شجرة الحسابات (1110 و 5340)"); return; }

                var entry = new JournalEntry { EntryDate = DateTime.Now, Description = $"سحب نقدي: {reason} (بواسطة {App.CurrentUser.Username})", ReferenceType = "Withdrawal", ReferenceId = ShiftManager.CurrentShift.ShiftId };
                db.JournalEntries.Add(entry);
                db.SaveChanges();

                db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accDrawings.AccountId, Debit = amount, Credit = 0, Description = reason });
                db.JournalEntryLines.Add(new JournalEntryLine { EntryId = entry.EntryId, AccountId = accCash.AccountId, Debit = 0, Credit = amount, Description = "سحب نقدي من الكاشير" });

                db.SaveChanges();
                MessageBox.Show("تم تسجيل السحب بنجاح", "تم");
            }
        }

        private void BtnReturn_Click(object sender, RoutedEventArgs e)
        {
            if (ShiftManager.CurrentShift == null) { MessageBox.Show("لا توجد وردية مفتوحة.", "تنبيه"); return; }
            ReturnInvoiceWindow win = new ReturnInvoiceWindow();
            if (win.ShowDialog() == true)
            {
                // Only lines with a positive return quantity are processed.
                var returnedItems = win.Items.Where(i => i.ReturnQuantity > 0).ToList();
                ProcessReturn(win.OriginalInvoiceId, returnedItems);
            }
        }

        /// <summary>
        /// Records a cash refund as a Return invoice with a negative total in one transaction. It
        /// writes negative detail quantities, adds stock back, records a negative cash payment,
        /// lowers shift cash and posts a journal entry reversing sales against cash and cost
        /// against inventory. Example: returning 2 at 5 and 1 at 3 gives a refund of 13, a header
        /// total of -13 and shift cash down by 13.
        /// </summary>
        private void ProcessReturn(int originalInvoiceId, List<ReturnItemViewModel> returnedItems)
        {
            using (var db = new OperaPosDbContext())
            {
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        var accCash = db.Accounts.FirstOrDefault(a => a.AccountCode == "1110");
                        var accSales = db.Accounts.FirstOrDefault(a => a.AccountCode == "4100");
                        var accCOGS = db.Accounts.FirstOrDefault(a => a.AccountCode == "5100");
                        var accInventory = db.Accounts.FirstOrDefault(a => a.AccountCode == "1150");

                        if (accCash == null || accSales == null || accCOGS == null || accInventory == null)
                        {
                            MessageBox.Show("خطأ في شجرة الحسابات: أحد الحسابات الأساسية غير موجود.");
                            // Returning here disposes the transaction uncommitted, before anything
                            // has been written.
                            return;
                        }

                        // Refund and cost use the prices the return window supplies, times the
                        // returned quantity.
                        decimal totalRefund = returnedItems.Sum(i => i.ReturnQuantity * i.UnitPrice);
                        decimal totalCost = returnedItems.Sum(i => i.ReturnQuantity * i.PurchasePrice);

                        // Create return invoice
                        var returnInvoice = new InvoiceHeader
                        {
                            TransactionType = "Return",
                            InvoiceDate = DateTime.Now,
                            TotalAmount = -totalRefund,
                            UserId = App.CurrentUser != null ? App.CurrentUser.UserId : 1,
                            Status = "Completed",
                            Notes = $"مرتجع للفاتورة #{originalInvoiceId}"
                        };
                        // No key links the return to the original invoice. The original ID appears
                        // only in the notes and the journal description.
                        db.InvoiceHeaders.Add(returnInvoice);
                        db.SaveChanges();

                        // Create return details and update stock
                        foreach (var item in returnedItems)
                        {
                            db.InvoiceDetails.Add(new InvoiceDetail
                            {
                                InvoiceId = returnInvoice.InvoiceId,
                                ProductId = item.ProductId,
                                Quantity = -item.ReturnQuantity,
                                UnitTestPrice = item.UnitPrice
                            });

                            var product = db.Products.Find(item.ProductId);
                            if (product != null && product.IsComposite)
                            {
                                // The sale took a composite's stock from its components, so they
                                // get it back, each by its need per unit.
                                foreach (var comp in db.ProductComponent.Where(pc => pc.ParentProductId == product.ProductId).ToList())
                                {
                                    var rawMat = db.Products.Find(comp.ChildProductId);
                                    // Each component gets back its need times the returned
                                    // quantity, mirroring the sale.
                                    if (rawMat != null) rawMat.CurrentStock = rawMat.CurrentStock + comp.QuantityNeeded * item.ReturnQuantity;
                                }
                            }
                            else if (product != null)
                            {
                                // The returned quantity is added as it stands, with no unit
                                // conversion.
                                product.CurrentStock = product.CurrentStock + item.ReturnQuantity;
                            }
                        }

                        // Add cash refund payment record
                        db.InvoicePayments.Add(new InvoicePayment
                        {
                            InvoiceId = returnInvoice.InvoiceId,
                            PaymentMethod = "Cash",
                            Amount = -totalRefund,
                            PaymentDate = DateTime.Now
                        });

                        // Update shift totals
                        if (ShiftManager.CurrentShift != null)
                        {
                            var shift = db.WorkShifts.Find(ShiftManager.CurrentShift.ShiftId);
                            if (shift != null)
                            {
                                // Refunds always come out of cash, whatever method paid the
                                // original sale.
                                shift.TotalCashSales -= totalRefund;
                            }
                        }

                        db.SaveChanges();

                        // Create journal entry for return
                        var returnEntry = new JournalEntry
                        {
                            EntryDate = DateTime.Now,
                            Description = $"مرتجع مبيعات فاتورة #{originalInvoiceId}",
                            ReferenceId = returnInvoice.InvoiceId,
                            ReferenceType = "Invoice_Return"
                        };
                        db.JournalEntries.Add(returnEntry);
                        db.SaveChanges();

                        // DR: Sales Returns (4100), CR: Cash (1110)
                        db.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = returnEntry.EntryId,
                            AccountId = accSales.AccountId,
                            Debit = totalRefund,
                            Credit = 0
                        });
                        db.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = returnEntry.EntryId,
                            AccountId = accCash.AccountId,
                            Debit = 0,
                            Credit = totalRefund
                        });

                        // DR: Inventory (1150), CR: COGS (5100)
                        db.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = returnEntry.EntryId,
                            AccountId = accInventory.AccountId,
                            Debit = totalCost,
                            Credit = 0
                        });
                        db.JournalEntryLines.Add(new JournalEntryLine
                        {
                            EntryId = returnEntry.EntryId,
                            AccountId = accCOGS.AccountId,
                            Debit = 0,
                            Credit = totalCost
                        });

                        db.SaveChanges();
                        transaction.Commit();

                        MessageBox.Show($"تم إرجاع الفاتورة بنجاح.\nالمبلغ المستحق للزبون: {totalRefund:N2}", "تم");
                        SecurityManager.LogActivity("InvoiceReturn", $"إرجاع فاتورة #{originalInvoiceId}", totalRefund);
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // The inner exception's message is shown too, when there is one.
                        string msg = ex.InnerException != null ? ex.InnerException.Message : "";
                        MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message + "\n\nالتفاصيل:\n" + msg, "خطأ قاعدة بيانات");
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every keystroke and reloads the grid from the database each time. The lowercased
        /// text is what IsMatch compares against lowercased product names.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = txtSearch.Text.Trim().ToLower();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                if (CategoriesList.SelectedItem is CategoryDisplay cat)
                    LoadProducts(cat.CategoryID);
                else
                    LoadProducts(CAT_FAVORITES);
                return;
            }

            // The matches are priced for the customer's tier, as the category view is.
            LoadProducts(CAT_ALL, searchText);
        }

        // دالة لمطابقة النصوص بمرونة عالية (تتجاهل الهمزات والتاء المربوطة)
        private bool IsMatch(string productName, string query)
        {
            // A plain ordinal substring check comes first. Only if it fails are both strings
            // normalized and compared again.
            if (productName.Contains(query)) return true;

            // توحيد الحروف لتجاهل الاختلاف الإملائي
            string normalizedProduct = NormalizeText(productName);
            string normalizedQuery = NormalizeText(query);

            return normalizedProduct.Contains(normalizedQuery);
        }

        private string NormalizeText(string text)
        {
            // Folds common Arabic spelling variants: alef with hamza or madda becomes bare alef,
            // ta marbuta becomes ha, alef maqsura becomes ya, and waw with hamza becomes waw. A
            // name and a query that differ only in these letters then match.
            return text.Replace("أ", "ا")
                       .Replace("إ", "ا")
                       .Replace("آ", "ا")
                       .Replace("ة", "ه")
                       .Replace("ى", "ي")
                       .Replace("ؤ", "و");
        }

        // =========================================================
        // 💳 زر استلام دفعة جديدة من العملاء
        // =========================================================
        private void BtnReceivePayment_Click(object sender, RoutedEventArgs e)
        {
            // Needs an open shift. The voucher control is hosted in a plain modal window, and the
            // customer list is reloaded afterwards whatever the control saved.
            if (ShiftManager.CurrentShift == null)
            {
                MessageBox.Show("لا توجد وردية مفتوحة.", "تنبيه");
                return;
            }

            var win = new Window
            {
                Title = "استلام دفعة من عميل",
                Width = 800,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };

            // تحميل نافذة سند قبض العملاء (ReceiptWindow)
            ReceiptVoucherUserControl paymentWin = new ReceiptVoucherUserControl();
            win.Content = paymentWin;
            // The reload after this selects the cash entry again, which reprices any cart lines at
            // Retail.
            win.ShowDialog();

            // إعادة تحميل الكومبوبوكس عقب استلام سند الدفع
            LoadCustomersCombo();
        }

        /// <summary>
        /// Turns the wheel into horizontal scrolling for the category bar: wheel up moves one line
        /// left and wheel down one line right. The event is marked handled only when a ScrollViewer
        /// is found.
        /// </summary>
        private void CategoriesList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled) return;
            var scrollViewer = GetScrollViewer(CategoriesList);
            if (scrollViewer != null)
            {
                if (e.Delta > 0)
                {
                    scrollViewer.LineLeft();
                }
                else
                {
                    scrollViewer.LineRight();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// A depth-first search of the visual tree. It returns the element itself if it is a
        /// ScrollViewer, otherwise the first one among its descendants, or null. It can find one
        /// only after the control's template has been applied.
        /// </summary>
        private ScrollViewer? GetScrollViewer(DependencyObject depObj)
        {
            if (depObj is ScrollViewer sv) return sv;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                var result = GetScrollViewer(child);
                if (result != null) return result;
            }
            return null;
        }



        /// <summary>
        /// Saves the cart as a Quotation invoice, header first to get its ID and then the details,
        /// with no transaction and no stock, payment or journal change. It then prints the
        /// quotation on A4 and clears the cart. An empty cart does nothing, and wholesale mode
        /// needs a chosen customer.
        /// </summary>
        private void BtnQuotation_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems.Count == 0) return;

            int customerId = 0;
            if (cmbCustomers.SelectedItem is Customer c)
                customerId = c.CustomerId;

            // قواعد الجملة: يجب تحديد العميل لأن العرض الرسمي يُخاطب شخصاً/شركة محددة
            using (var db = new OperaPosDbContext())
            {
                var settings = db.AppSettings.FirstOrDefault();
                if (settings != null && settings.IsWholesale && customerId == 0)
                {
                    MessageBox.Show("لإصدار عرض سعر رسمي، يجب اختيار اسم العميل من القائمة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cmbCustomers.Focus();
                    return;
                }

                try
                {
                    // 1. حفظ عرض السعر في الجداول مع نوع معاملة "Quotation" (الذي لا يلمس العهدة)
                    var quotationHeader = new InvoiceHeader
                    {
                        TransactionType = "Quotation", // النوع الخاص بعروض الأسعار
                        InvoiceDate = DateTime.Now,
                        TotalAmount = _grandTotal,
                        DiscountAmount = 0, // لا يوجد خصومات في العرض الخام
                        UserId = App.CurrentUser != null ? App.CurrentUser.UserId : 1,
                        Status = "Completed", // عرض السعر بعد إصداره يعتبر مكتمل
                        Notes = "عرض سعر (لا يؤثر على المخزون أو الحسابات)",
                        CustomerId = customerId > 0 ? customerId : (int?)null
                    };
                    db.InvoiceHeaders.Add(quotationHeader);
                    db.SaveChanges();

                    // 2. إضافة التفاصيل
                    foreach (var item in _cartItems)
                    {
                        var detail = new InvoiceDetail
                        {
                            InvoiceId = quotationHeader.InvoiceId,
                            ProductId = item.ProductID,
                            Quantity = item.Quantity,
                            UnitTestPrice = item.Price,
                            TotalPrice = item.Total
                        };
                        db.InvoiceDetails.Add(detail);
                    }
                    db.SaveChanges();

                    // 3. الطباعة بدالة A4 نفسها بنوع Quotation
                    PrintA4Document(quotationHeader.InvoiceId, "Quotation");

                    // The success message appears after printing whatever the print outcome, since
                    // PrintA4Document reports its own errors.
                    MessageBox.Show($"تم إصدار وحفظ عرض السعر بنجاح برقم #{quotationHeader.InvoiceId}", "تم", MessageBoxButton.OK, MessageBoxImage.Information);

                    // مسح السلة
                    _cartItems.Clear();
                    CalculateTotal();
                    // The picker resets after the cart is cleared, so no lines are repriced.
                    cmbCustomers.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("حدث خطأ أثناء إصدار عرض السعر: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }


        /// <summary>
        /// Replaces the cart with a saved quotation's lines at their quoted prices. The quotation
        /// stays in the database and can be loaded again.
        /// </summary>
        private void LoadQuotationIntoCart(int quotationId)
        {
            // حماية: إذا كان يوجد منتجات في السلة الحالية، نسأل المستخدم قبل المسح
            if (_cartItems.Count > 0)
            {
                if (MessageBox.Show("يوجد منتجات في السلة الحالية. استدعاء عرض السعر سيمسح السلة الحالية.\nهل تريد المتابعة؟", "تنبيه", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    return;
            }

            using (var db = new OperaPosDbContext())
            {
                // Products are loaded with the details because the unit check and the line fields
                // read item.Product. An ID that is not a quotation loads nothing and leaves the
                // cart as it was, even after the user agreed to clear it.
                var quotation = db.InvoiceHeaders.Include(i => i.InvoiceDetails).ThenInclude(d => d.Product).FirstOrDefault(i => i.InvoiceId == quotationId && i.TransactionType == "Quotation");
                if (quotation != null)
                {
                    // مسح السلة الحالية
                    _cartItems.Clear();

                    // تحديد العميل في القائمة المنسدلة إذا كان موجوداً في عرض السعر
                    if (quotation.CustomerId.HasValue)
                    {
                        // The cart is already empty, so the selection handler reprices nothing and
                        // the quoted prices stay.
                        cmbCustomers.SelectedValue = quotation.CustomerId.Value;
                    }

                    // The tier the quotation was priced at, from its customer.
                    string tier = db.Customers.Find(quotation.CustomerId ?? 0)?.PriceTier ?? "Retail";

                    // إعادة بناء العناصر في سلة المبيعات
                    foreach (var item in quotation.InvoiceDetails)
                    {
                        // تحديد إذا كانت الوحدة التي تم عرضها في عرض السعر هي الوحدة الكبيرة
                        bool isLargeUnit = false;
                        decimal factor = 1;
                        string unitName = "قطعة";

                        // Otherwise it loads as base unit with a factor of 1.
                        if (IsSavedAsLargeUnit(item, tier))
                        {
                            isLargeUnit = true;
                            factor = item.Product.LargeUnitConversion ?? 1;
                            unitName = item.Product.LargeUnitName ?? "كرتونة";
                        }
                        else
                        {
                            unitName = item.Product.BaseUnitName ?? "قطعة";
                        }

                        _cartItems.Add(new CartItem
                        {
                            ProductID = item.ProductId,
                            ProductName = item.Product.ProductName,
                            IsLargeUnit = isLargeUnit,
                            ConversionFactor = factor,
                            UnitName = unitName,
                            Price = item.UnitTestPrice,
                            Quantity = item.Quantity,
                            CostPrice = item.Product.PurchasePrice
                        });
                    }

                    // تحديث الإجمالي
                    CalculateTotal();

                    MessageBox.Show("تم تحميل عرض السعر في السلة. يمكنك الآن تعديل الكميات أو حذف المنتجات قبل إتمام البيع.", "معلومة", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }

    // Class مساعد لعرض التصنيف
    public class CategoryDisplay
    {
        /// <summary>
        /// Real categories use their database IDs. LoadCategories adds two more entries with the
        /// pseudo IDs CAT_FAVORITES and CAT_ALL.
        /// </summary>
        public int CategoryID { get; set; }
        public string CategoryName { get; set; }
    }
}
