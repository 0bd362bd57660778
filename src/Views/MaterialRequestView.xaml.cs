/*
 * Builds a list of products to request by scanning or typing barcodes, then posts it as JSON to
 * the branch cloud service. A barcode is looked up in the local database, with service items left
 * out. The product found waits in _currentProduct while a quantity is typed, and Add merges it
 * into _requestItems, which the grid shows. Enter in the barcode box runs the lookup, Enter in the
 * quantity box acts as Add, and Add runs the lookup itself if that step was skipped. A successful
 * send clears the list and the notes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using Jaltatec.Helpers;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Jaltatec.Models;
using Jaltatec.Services;

namespace Jaltatec.Views
{
    public partial class MaterialRequestView : UserControl
    {
        /// <summary>
        /// An ObservableCollection, so rows added or removed here appear in the bound grid at once.
        /// </summary>
        private ObservableCollection<RequestItem> _requestItems = new ObservableCollection<RequestItem>();
        /// <summary>
        /// The product from the last successful lookup, waiting for a quantity; null means Add must
        /// look the barcode up first.
        /// </summary>
        private Product? _currentProduct = null;
        /// <summary>The barcode text _currentProduct was looked up with.</summary>
        private string _currentBarcode;

        public MaterialRequestView()
        {
            InitializeComponent();
            dgRequestItems.ItemsSource = _requestItems;
            txtScanBarcode.Focus();
        }

        private void ProcessBarcode(string barcode)
        {
            // Recorded before the lookup, so a failed lookup still marks this barcode as the one
            // last tried.
            _currentBarcode = barcode;
            using (var context = new OperaPosDbContext())
            {
                // A null IsService counts as a product, not a service; if several rows share the
                // barcode, the first one returned is used.
                _currentProduct = context.Products.FirstOrDefault(p => p.Barcode == barcode && (p.IsService == false || p.IsService == null));

                if (_currentProduct != null)
                {
                    // إذا وجدنا المنتج ننتقل فوراً لمربع الكمية
                    txtQty.Text = "1";
                    txtQty.Focus();
                    // The quantity text is selected so typing replaces the default of 1 instead of
                    // adding to it.
                    txtQty.SelectAll();
                }
                else
                {
                    MessageBox.Show("المنتج غير موجود في قاعدة البيانات، أو أنه مسجل كخدمة!", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Clearing the box on failure leaves _currentProduct null, so a later Add does
                    // nothing until a valid barcode is entered.
                    txtScanBarcode.Clear();
                }
            }
        }

        private void TxtScanBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            // Blank or whitespace-only text is ignored, so pressing Enter in an empty box does no
            // lookup.
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(txtScanBarcode.Text))
            {
                ProcessBarcode(txtScanBarcode.Text);
            }
        }

        private void TxtQty_KeyDown(object sender, KeyEventArgs e)
        {
            // The null sender and args work because the Add handler never reads them.
            if (e.Key == Key.Enter)
            {
                // الضغط على Enter في مربع الكمية يعادل الضغط على إضافة
                BtnAddItem_Click(null!, null!);
            }
        }

        private void BtnAddItem_Click(object sender, RoutedEventArgs e)
        {
            // If Enter was never pressed for the barcode now in the box, the typed barcode is
            // looked up here, so Add also works from typed text alone.
            if (_currentProduct == null || txtScanBarcode.Text != _currentBarcode)
            {
                if (!string.IsNullOrWhiteSpace(txtScanBarcode.Text))
                    ProcessBarcode(txtScanBarcode.Text);

                if (_currentProduct == null) return; // لم يتم إيجاد أي منتج
            }

            // Text that does not parse, zero and negatives are all rejected, for example "0" or
            // "abc", and focus returns to the quantity box.
            if (!decimal.TryParse(txtQty.Text, out decimal qty) || qty <= 0)
            {
                MessageBox.Show("الرجاء إدخال كمية صحيحة أكبر من الصفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtQty.Focus();
                return;
            }

            // التحقق مما إذا كان المنتج مضافاً مسبقاً، إذا كان كذلك نجمع الكمية
            var existingItem = _requestItems.FirstOrDefault(i => i.Barcode == _currentProduct.Barcode);
            // Scanning the same barcode twice with quantities 1 and 2 gives one row with 3; the
            // Quantity setter raises PropertyChanged, so the grid shows the new total.
            if (existingItem != null)
            {
                existingItem.Quantity += qty;
            }
            else
            {
                _requestItems.Add(new RequestItem
                {
                    Barcode = _currentProduct.Barcode,
                    ProductName = _currentProduct.ProductName,
                    Quantity = qty
                });
            }

            // تصفير الشاشة والاستعداد للمسحة التالية
            _currentProduct = null;
            // With _currentProduct reset above, the next Add always does a fresh lookup.
            txtScanBarcode.Clear();
            txtQty.Clear();
            txtScanBarcode.Focus();
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // The row's barcode comes from the button's Tag; because Add merges rows by barcode,
            // each barcode has at most one row, so the first match is the row to remove.
            if (sender is Button btn && btn.Tag is string barcode)
            {
                var item = _requestItems.FirstOrDefault(i => i.Barcode == barcode);
                if (item != null)
                {
                    _requestItems.Remove(item);
                }
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _requestItems.Clear();
            // Also called after a successful send, with null arguments, which this handler never
            // reads.
            txtNotes.Text = "طلب بضاعة من الفرع...";
            txtScanBarcode.Focus();
        }

        private async void BtnSendRequest_Click(object sender, RoutedEventArgs e)
        {
            if (_requestItems.Count == 0)
            {
                MessageBox.Show("قائمة الطلبات فارغة!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string keyPath = AppPaths.GetCloudKeyPath();
            // Without the key file nothing is sent and the list is kept.
            if (!File.Exists(keyPath))
            {
                MessageBox.Show("لم يتم العثور على مفتاح الربط السحابي. لا يمكن إرسال الطلب.", "خطأ اتصال", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Trim drops surrounding whitespace, such as a trailing newline in the file, before
            // the key is sent as a header.
            string localCloudKey = File.ReadAllText(keyPath).Trim();
            // The anonymous property names become the JSON keys as written; only barcode and
            // quantity are sent per item, and the product name is left out.
            var payload = new
            {
                requestDate = DateTime.Now.ToString("yyyy-MM-dd"),
                notes = txtNotes.Text,
                items = _requestItems.Select(i => new
                {
                    barcode = i.Barcode,
                    quantity = i.Quantity
                }).ToList()
            };

            string jsonContent = JsonSerializer.Serialize(payload);

            // The button is disabled while the request is in flight to block a second send;
            // finally re-enables it whatever the outcome.
            btnSendRequest.IsEnabled = false;
            btnSendRequest.Content = "جاري الإرسال... ⏳";

            try
            {
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("Cloud-Key", localCloudKey);

                    string url = Properties.Settings.Default.BranchCloudUrl + "/api/request-materials";
                    HttpResponseMessage response = await httpClient.PostAsync(url, content);
                    // The body is read before the status check so the server's reply can be shown
                    // in the error message.
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show("تم إرسال الطلب بنجاح إلى المستودع المركزي! بانتظار الموافقة.", "تم الإرسال", MessageBoxButton.OK, MessageBoxImage.Information);
                        BtnClear_Click(null!, null!);
                    }
                    else
                    {
                        MessageBox.Show($"فشل الإرسال. السيرفر رد بالكود: {response.StatusCode}\n{responseContent}", "خطأ من السيرفر", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and a malformed URL from the settings land here; the list is kept
                // so the user can retry.
                MessageBox.Show("حدث خطأ أثناء الاتصال بالسيرفر: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSendRequest.IsEnabled = true;
                btnSendRequest.Content = "إرسال الطلب للسحابة 🚀";
            }
        }
    }
}
