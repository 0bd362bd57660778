/*
 * Lists stock requests the cloud server has approved and lets the user confirm receipt of one.
 * Requests are fetched with the Cloud-Key header read from the local key file. Confirming adds
 * each approved quantity to local product stock by barcode, creating missing products, in one
 * local transaction, then posts the confirmation to the server. A static set of request ids stops
 * stock being added twice when only the server confirmation is retried. Selecting a request shows
 * its items and enables the confirm button; a successful confirmation reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    // نماذج لاستقبال بيانات الموافقات
    public class ApprovedRequestResponse
    {
        /// <summary>
        /// The lower-case names match the JSON response; the reader is case-insensitive in any
        /// case.
        /// </summary>
        public bool success { get; set; }
        public List<ApprovedRequestDto> requests { get; set; }
    }

    public class ApprovedRequestDto
    {
        public int RequestId { get; set; }
        /// <summary>
        /// Kept as the server's string and never parsed into a date.
        /// </summary>
        public string RequestDate { get; set; }
        public string? Notes { get; set; }
        public List<ApprovedRequestItemDto> Items { get; set; }
    }

    public class ApprovedRequestItemDto
    {
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// The reader options also accept this quantity when the server sends it as a quoted
        /// string.
        /// </summary>
        public decimal ApprovedQuantity { get; set; }
    }

    public partial class ReceiveMaterialsView : UserControl
    {
        // قائمة الطلبات المعتمدة التي ستظهر على الشاشة
        private ObservableCollection<ApprovedRequestDto> _pendingShipments = new();
        /// <summary>
        /// Requests whose stock this run has committed. Confirming one again after a failed server
        /// confirmation only retries the confirmation, so its stock is not added twice.
        /// </summary>
        private static readonly HashSet<int> _receivedRequestIds = new();

        /// <summary>
        /// The grid is bound once to the observable collection, so later Clear and Add calls update
        /// it in place. The first load is not awaited, but it catches its own errors.
        /// </summary>
        public ReceiveMaterialsView()
        {
            InitializeComponent();
            dgRequests.ItemsSource = _pendingShipments;

            // تحميل البيانات فور فتح الشاشة
            _ = LoadShipmentsAsync();
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadShipmentsAsync();
        }

        private async Task LoadShipmentsAsync()
        {
            var cloudKeyPath = Jaltatec.Helpers.AppPaths.GetCloudKeyPath();
            // Without the key file the method returns silently and the list keeps whatever it had.
            if (!File.Exists(cloudKeyPath))
            {
                return; // لا يوجد ترخيص سحابي
            }

            var key = File.ReadAllText(cloudKeyPath).Trim();

            try
            {
                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Cloud-Key", key);

                // The server base URL comes from application settings.
                string url = Properties.Settings.Default.PosCloudUrl + "/api/approved-requests";
                var response = await httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync();

                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                    };

                    var data = JsonSerializer.Deserialize<ApprovedRequestResponse>(jsonString, options);

                    // Only a response with success true replaces the list; success false leaves
                    // the old list without any message.
                    if (data != null && data.success)
                    {
                        _pendingShipments.Clear();
                        foreach (var req in data.requests)
                        {
                            _pendingShipments.Add(req);
                        }

                        if (_pendingShipments.Count == 0)
                        {
                            MessageBox.Show("لا توجد شحنات معتمدة في الطريق حالياً.", "معلومة", MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                        // After a reload no request is selected, so the item grid is emptied and
                        // confirming is disabled.
                        dgItems.ItemsSource = null;
                        btnConfirmReceipt.IsEnabled = false;
                    }
                }
                else
                {
                    // A non-success status shows the server's response body.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"فشل الاتصال بالسيرفر. الكود: {response.StatusCode}\n{errorContent}", "خطأ من السيرفر", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل الاتصال بالسيرفر: " + ex.Message, "خطأ اتصال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The item grid and the confirm button follow the request selection.
        /// </summary>
        private void DgRequests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgRequests.SelectedItem is ApprovedRequestDto selectedRequest)
            {
                dgItems.ItemsSource = selectedRequest.Items;
                btnConfirmReceipt.IsEnabled = true;
            }
            else
            {
                dgItems.ItemsSource = null;
                btnConfirmReceipt.IsEnabled = false;
            }
        }

        private async void BtnConfirmReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (dgRequests.SelectedItem is not ApprovedRequestDto selectedShipment)
                return;

            var result = MessageBox.Show("هل أنت متأكد من استلام هذه الشحنة بالكامل ومطابقتها للواقع؟", "تأكيد الاستلام", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            // Disabled during the work so a second click cannot start another receipt.
            btnConfirmReceipt.IsEnabled = false;
            btnConfirmReceipt.Content = "جاري الإدخال للمخزون... ⏳";

            try
            {
                // الإدخال في قاعدة البيانات المحلية (المخزون)
                if (!_receivedRequestIds.Contains(selectedShipment.RequestId))
                {
                    using (var localDb = new OperaPosDbContext())
                    {
                        using var transaction = localDb.Database.BeginTransaction();

                        // All local products are indexed by barcode. A duplicate or null barcode
                        // makes ToDictionary throw, which is caught below with no stock changed.
                        var productsByBarcode = localDb.Products.ToList().ToDictionary(p => p.Barcode, p => p);

                        foreach (var item in selectedShipment.Items)
                        {
                            // A found product gains the approved quantity, with null stock counted
                            // as 0; for example, 10 in stock plus 5 approved gives 15.
                            if (productsByBarcode.TryGetValue(item.Barcode, out var localProduct))
                            {
                                // إذا المنتج موجود، نزود الرصيد
                                localProduct.CurrentStock = localProduct.CurrentStock.GetValueOrDefault() + item.ApprovedQuantity;
                            }
                            else
                            {
                                // إذا المنتج غير موجود، ننشئه من الصفر
                                var newProduct = new Product
                                {
                                    Barcode = item.Barcode,
                                    ProductName = item.ProductName,
                                    CurrentStock = item.ApprovedQuantity,
                                    IsSynced = true,
                                    CreatedAt = DateTime.Now
                                };
                                // New products are marked as already synced. Kept in the
                                // dictionary so a second line with the same barcode adds to it.
                                localDb.Products.Add(newProduct);
                                productsByBarcode[item.Barcode] = newProduct;
                            }
                        }

                        // The id is recorded only after the commit, so a failure before it leaves
                        // nothing saved and a retry applies the whole shipment again.
                        localDb.SaveChanges();
                        transaction.Commit();
                    }
                    _receivedRequestIds.Add(selectedShipment.RequestId);
                }

                // إرسال إشعار للسيرفر بأن الاستلام تم
                string cloudKey = File.ReadAllText(Jaltatec.Helpers.AppPaths.GetCloudKeyPath()).Trim();
                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Cloud-Key", cloudKey);

                string confirmUrl = $"{Properties.Settings.Default.PosCloudUrl}/api/confirm-receipt/{selectedShipment.RequestId}";
                // The request id travels in the URL; the body is empty.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(confirmUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("تم استلام البضاعة وإضافتها للمخزون بنجاح! 🎉", "عملية ناجحة", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The reload clears the selection, which disables the confirm button.
                    await LoadShipmentsAsync(); // إعادة تحميل القائمة
                }
                else
                {
                    // The stock is already added; since the id is recorded, confirming again only
                    // resends this POST.
                    MessageBox.Show("تم إدخال البضاعة محلياً، لكن فشل تحديث السيرفر: " + await response.Content.ReadAsStringAsync(), "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء الاستلام: " + ex.Message, "خطأ داخلي", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Enabled again while a shipment is still selected, so a failed step can be retried.
                btnConfirmReceipt.IsEnabled = dgRequests.SelectedItem is ApprovedRequestDto;
                // Restores the button text that the start of the method replaced.
                btnConfirmReceipt.Content = "تأكيد استلام الشحنة وإدخالها للمخزون ✅";
            }
        }
    }
}
