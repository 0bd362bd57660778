/*
 * Runs a WPF checkout dialog. It takes a sale total and an optional customer id, lets the cashier
 * apply a discount as a percent or an amount, and splits the net total across cash, card and
 * customer credit. A payment can also be recorded in a foreign currency at an editable rate. The
 * text-changed handlers write into each other's boxes and share the _isCalculating flag to keep
 * those writes from recalculating in a loop. UpdateCalculations is the single place that decides
 * whether Confirm is enabled, and after the window closes the caller reads ActionType and the
 * public amounts. The file also holds a plain product display record and a cart line that raises
 * change notifications for its bound totals.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public partial class PaymentWindow : Window
    {
        /// <summary>
        /// TotalRequired is the amount passed in before any discount. NetTotal is TotalRequired
        /// minus DiscountAmount, and it is the figure the three payment boxes must cover.
        /// </summary>
        public decimal TotalRequired { get; private set; }
        public decimal NetTotal { get; private set; }
        public decimal DiscountAmount { get; private set; }

        /// <summary>
        /// Only BtnConfirm_Click sets these, reading them from the text boxes, so they stay zero
        /// after Hold or Cancel.
        /// </summary>
        public decimal CashPaid { get; private set; }
        public decimal CardPaid { get; private set; }
        public decimal CreditPaid { get; private set; }

        /// <summary>
        /// The default covers a window that is closed without going through any of the buttons.
        /// </summary>
        public string ActionType { get; private set; } = "Cancel";

        /// <summary>
        /// A value of 0 marks a walk-in customer, for whom credit payment is disabled.
        /// </summary>
        private int _customerId;
        /// <summary>
        /// Holds the remaining credit in local money. decimal.MaxValue marks a customer with no
        /// limit, and UpdateCalculations skips the limit check for that value.
        /// </summary>
        private decimal _availableCredit;
        /// <summary>
        /// Set while a handler writes into other boxes, so that handlers which check it return
        /// early instead of recalculating.
        /// </summary>
        private bool _isCalculating = false;

        /// <summary>
        /// These keep their local defaults unless Pay is confirmed while a non-local currency is
        /// selected.
        /// </summary>
        public string SelectedCurrencyCode { get; private set; } = "LOCAL";
        public decimal ExchangeRateUsed { get; private set; } = 1m;
        public decimal ForeignAmountPaid { get; private set; } = 0m;

        public PaymentWindow(decimal totalAmount, int customerId = 0)
        {
            InitializeComponent();

            TotalRequired = totalAmount;
            NetTotal = totalAmount;
            _customerId = customerId;

            txtTotalToPay.Text = $"{App.CurrencySymbol} {TotalRequired:N2}";
            txtNetTotal.Text = $"{App.CurrencySymbol} {NetTotal:N2}";

            txtDiscountPercent.Text = "0";
            txtDiscountAmount.Text = "0";

            // The credit check runs before the cash box is filled, so the first UpdateCalculations
            // already knows the credit limit.
            CheckCustomerCredit();
            LoadCurrencies();

            // Pre-filling cash with the full net total makes the difference zero, so Confirm
            // starts enabled and a plain cash sale only needs Enter.
            txtCashPay.Text = NetTotal.ToString("0.00");
            txtCashPay.Focus();
            txtCashPay.SelectAll();

            UpdateCalculations();

            // The shortcuts handler
            this.PreviewKeyDown += (s, e) =>
            {
                // Enter confirms only while the button is enabled, so the shortcut passes the same
                // checks as a click. Both handlers ignore their null arguments.
                if (e.Key == Key.Enter && btnConfirm.IsEnabled) BtnConfirm_Click(null, null);
                if (e.Key == Key.Escape) BtnCancel_Click(null, null);
            };
        }

        private void LoadCurrencies()
        {
            using (var db = new OperaPosDbContext())
            {
                // Seeds one base currency at rate 1 when the table is empty, so the combo always
                // has an item at index 0.
                if (!db.Currencies.Any())
                {
                    db.Currencies.Add(new Currency { Code = "LOCAL", Name = "عملة محلية (الأساس)", ExchangeRate = 1, IsBaseCurrency = true });
                    db.SaveChanges();
                }

                // ToList runs the query first, so the projection to CurrencyModel happens in
                // memory.
                var currencies = db.Currencies.ToList().Select(c => new CurrencyModel
                {
                    Code = c.Code,
                    Name = c.Name,
                    DefaultRate = c.ExchangeRate
                }).ToList();

                cmbCurrency.ItemsSource = currencies;
                // Index 0 is the first row in the order the database returned it, since no
                // ordering is applied.
                cmbCurrency.SelectedIndex = 0;
            }
        }

        private void CmbCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbCurrency.SelectedItem is CurrencyModel selectedCurrency)
            {
                _isCalculating = true;
                // The flag stops this rate change from firing ForeignCurrencyInput_TextChanged,
                // which would overwrite the cash box. The rate keeps its four stored decimals.
                txtExchangeRate.Text = selectedCurrency.DefaultRate.ToString("0.00##");

                // Reset Visibility/Editing state
                if (selectedCurrency.Code == "LOCAL")
                {
                    // In local currency the rate and the foreign amount are locked and zeroed, and
                    // payment goes straight into the local boxes.
                    txtExchangeRate.IsEnabled = false;
                    txtForeignAmount.IsEnabled = false;
                    txtForeignAmount.Text = "0";
                    txtForeignRequired.Text = "0.00";
                }
                else
                {
                    txtExchangeRate.IsEnabled = true;
                    txtForeignAmount.IsEnabled = true;
                }
                _isCalculating = false;

                // Runs after the flag is cleared. It only writes txtForeignRequired.
                CalculateForeignRequired();

                // Pre-fill foreign amount with the exact required amount
                if (selectedCurrency.Code != "LOCAL" && decimal.TryParse(txtForeignRequired.Text, out decimal reqAmt))
                {
                    // Pre-fills the exact foreign amount that covers NetTotal. For example,
                    // NetTotal 150 at rate 3.75 gives 40.00.
                    txtForeignAmount.Text = reqAmt.ToString("0.00");
                }
            }
        }

        /// <summary>
        /// Converts the foreign amount to local money and overwrites the cash box, for example 40 ×
        /// 3.75 = 150.00. Card and credit are left as they are. Nothing changes unless both boxes
        /// parse and the rate is positive.
        /// </summary>
        private void ForeignCurrencyInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;

            CalculateForeignRequired();

            if (decimal.TryParse(txtForeignAmount.Text, out decimal foreignAmount) &&
               decimal.TryParse(txtExchangeRate.Text, out decimal rate) && rate > 0)
            {
                // Auto-calculate cash budget matching exact requested value
                _isCalculating = true;
                decimal localCashEq = foreignAmount * rate;
                txtCashPay.Text = localCashEq.ToString("0.00");
                // The flag suppresses the handlers of the cash box while it is written, and
                // UpdateCalculations is then called once directly.
                _isCalculating = false;
                UpdateCalculations();
            }
        }

        private void CalculateForeignRequired()
        {
            if (decimal.TryParse(txtExchangeRate.Text, out decimal rate) && rate > 0)
            {
                // Example: NetTotal 150 at rate 3.75 gives 40.00. If the rate does not parse or is
                // not positive, the previous text stays. The N2 format can add group separators,
                // which decimal.TryParse accepts by default.
                decimal foreignReq = NetTotal / rate;
                txtForeignRequired.Text = foreignReq.ToString("N2");
            }
        }

        private void Discount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;
            _isCalculating = true;

            // Empty or unparseable text counts as 0, and values above 100 are capped. For example,
            // 15 percent on a total of 200 gives a discount of 30.00.
            decimal.TryParse(txtDiscountPercent.Text, out decimal percent);
            if (percent > 100) percent = 100; 

            decimal discAmt = TotalRequired * (percent / 100m);
            // Written while the flag is set, so DiscountAmount_TextChanged does not convert it
            // back into a percent.
            txtDiscountAmount.Text = discAmt.ToString("0.00");

            RecalculateNetTotal();
            _isCalculating = false;
        }

        private void DiscountAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;
            _isCalculating = true;

            decimal.TryParse(txtDiscountAmount.Text, out decimal discAmt);

            // Capping at TotalRequired keeps NetTotal from going below zero, and the capped value
            // is written back to the box.
            if (discAmt > TotalRequired)
            {
                discAmt = TotalRequired;
                txtDiscountAmount.Text = discAmt.ToString("0.00");
            }

            // Converts the amount back to a percent, for example 30 on 200 gives 15.00. A total of
            // zero gives 0 instead of dividing by zero.
            decimal percent = TotalRequired > 0 ? (discAmt / TotalRequired) * 100m : 0;
            txtDiscountPercent.Text = percent.ToString("0.00");

            RecalculateNetTotal();
            _isCalculating = false;
        }

        private void RecalculateNetTotal()
        {
            // The amount box is the single source of the discount, whichever of the two boxes was
            // edited.
            decimal.TryParse(txtDiscountAmount.Text, out decimal discAmt);
            DiscountAmount = discAmt;
            NetTotal = TotalRequired - DiscountAmount;

            txtNetTotal.Text = $"{App.CurrencySymbol} {NetTotal:N2}";

            // Auto-filling
            txtCashPay.Text = NetTotal.ToString("0.00");
            // Any earlier split is discarded: card and credit reset to zero and cash takes the
            // whole new net total.
            txtCardPay.Text = "0.00";
            txtCreditPay.Text = "0.00";

            CalculateForeignRequired();

            // Update foreign amount if in foreign currency. The discount handlers that call this
            // have already set the flag, which keeps this change from rewriting the cash box.
            if (cmbCurrency.SelectedItem is CurrencyModel curr && curr.Code != "LOCAL")
            {
                _isCalculating = true;
                // Parses the N2 text that CalculateForeignRequired has just written.
                if (decimal.TryParse(txtForeignRequired.Text, out decimal reqCurrency))
                {
                    txtForeignAmount.Text = reqCurrency.ToString("0.00");
                }
                _isCalculating = false;
            }

            UpdateCalculations();
        }

        /// <summary>
        /// Sets _availableCredit to the credit limit minus the customer's balance on account code
        /// "1130", and floors the result at zero. For example, a limit of 1000 with debits of 1200
        /// and credits of 500 gives a debt of 700 and 300 available.
        /// </summary>
        private void CheckCustomerCredit()
        {
            if (_customerId == 0) 
            {
                // The credit box is disabled here, and BtnFillCredit_Click also returns early for
                // customer 0.
                txtCreditPay.IsEnabled = false;
                txtCreditPay.Background = System.Windows.Media.Brushes.DarkGray;
                txtCreditLimitInfo.Text = "الآجل غير متاح للعميل النقدي";
                _availableCredit = 0;
                return;
            }

            try
            {
                using (var db = new OperaPosDbContext())
                {
                    var customer = db.Customers.Find(_customerId);
                    // If the customer is not found, or the query throws, _availableCredit keeps
                    // its default of 0, so any credit amount above 0 is refused.
                    if (customer != null)
                    {
                        if (customer.CreditLimit.HasValue)
                        {
                            var currentDebt = db.JournalEntryLines
                                .Where(l => l.CustomerId == _customerId && l.Account.AccountCode == "1130")
                                .Sum(l => (l.Debit ?? 0) - (l.Credit ?? 0));

                            _availableCredit = customer.CreditLimit.Value - currentDebt;

                            if (_availableCredit < 0) _availableCredit = 0;
                            txtCreditLimitInfo.Text = $"السقف المتاح للآجل: {App.CurrencySymbol} {_availableCredit:N2}";
                        }
                        else
                        {
                            _availableCredit = decimal.MaxValue;
                            txtCreditLimitInfo.Text = "السقف المتاح: مفتوح";
                        }
                    }
                }
            }
            catch
            {
                txtCreditLimitInfo.Text = "خطأ في الاتصال بالسقف الائتماني";
            }
        }

        private void BtnFillCash_Click(object sender, RoutedEventArgs e)
        {
            decimal.TryParse(txtCardPay.Text, out decimal currentCard);
            decimal.TryParse(txtCreditPay.Text, out decimal currentCredit);

            // The fill buttons put the part of NetTotal not covered by the other two boxes into
            // their own box, floored at zero. For example, NetTotal 100 with card 60 fills cash
            // with 40.00.
            decimal rem = NetTotal - (currentCard + currentCredit);
            if (rem < 0) rem = 0;

            txtCashPay.Text = rem.ToString("0.00");
        }

        private void BtnFillCard_Click(object sender, RoutedEventArgs e)
        {
            decimal.TryParse(txtCashPay.Text, out decimal currentCash);
            decimal.TryParse(txtCreditPay.Text, out decimal currentCredit);

            decimal rem = NetTotal - (currentCash + currentCredit);
            if (rem < 0) rem = 0;

            txtCardPay.Text = rem.ToString("0.00");
        }

        private void BtnFillCredit_Click(object sender, RoutedEventArgs e)
        {
            // Walk-in customers cannot be given credit, so the button does nothing for customer 0.
            if (_customerId == 0) return; 

            decimal.TryParse(txtCashPay.Text, out decimal currentCash);
            decimal.TryParse(txtCardPay.Text, out decimal currentCard);

            decimal rem = NetTotal - (currentCash + currentCard);
            if (rem < 0) rem = 0;

            txtCreditPay.Text = rem.ToString("0.00");
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;
            UpdateCalculations();
        }

        /// <summary>
        /// Recomputes the remaining or change display and enables Confirm only when the entered
        /// payments cover NetTotal and credit is within the limit.
        /// </summary>
        private void UpdateCalculations()
        {
            decimal.TryParse(txtCashPay.Text, out decimal cash);
            decimal.TryParse(txtCardPay.Text, out decimal card);
            decimal.TryParse(txtCreditPay.Text, out decimal credit);

            // The credit limit check runs first and overrides everything else. Any credit above
            // the available amount blocks Confirm, unless the limit is unlimited.
            if (credit > _availableCredit && _availableCredit != decimal.MaxValue)
            {
                lblRemainingText.Text = "تجاوز السقف!";
                txtRemaining.Text = "مرفوض";
                txtRemaining.Foreground = System.Windows.Media.Brushes.Red;
                btnConfirm.IsEnabled = false;
                btnConfirm.Opacity = 0.5;
                return;
            }

            decimal totalEntered = cash + card + credit;
            decimal diff = NetTotal - totalEntered;

            // A tolerance below one cent: a shortfall of 0.005 still counts as paid, while 0.01
            // blocks Confirm.
            if (diff > 0.009m)
            {
                lblRemainingText.Text = "المتبقي للدفع:";
                txtRemaining.Text = $"{App.CurrencySymbol} {diff:N2}";
                txtRemaining.Foreground = System.Windows.Media.Brushes.Red;

                btnConfirm.IsEnabled = false;
                btnConfirm.Opacity = 0.5;
            }
            else
            {
                // Any overpayment is shown as change for the customer, whichever box it was
                // entered in. For example, NetTotal 100 with cash 120 shows 20.00.
                decimal change = Math.Abs(diff);
                lblRemainingText.Text = "الباقي للعميل:";
                txtRemaining.Text = $"{App.CurrencySymbol} {change:N2}";
                txtRemaining.Foreground = System.Windows.Media.Brushes.LightGreen;

                btnConfirm.IsEnabled = true;
                btnConfirm.Opacity = 1.0;
            }
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // --- 'CONVERSION AMOUNT ERROR' PROTECTION START ---
            // If they selected a foreign currency (like USD or JOD), they MUST type how much they were handed!
            if (cmbCurrency.SelectedItem is CurrencyModel selectedCurrency && selectedCurrency.Code != "LOCAL")
            {
                if (!decimal.TryParse(txtForeignAmount.Text, out decimal typedForeign) || typedForeign <= 0)
                {
                    MessageBox.Show(
                        "لقد قمت باختيار عملة أجنبية، الرجاء إدخال (المبلغ المُستلم) قبل إتمام الدفع.",
                        "تنبيه هام",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    txtForeignAmount.Focus();
                    return; // Blocks 0.0000 bookings entirely!
                }
            }
            // --- 'CONVERSION AMOUNT ERROR' PROTECTION END ---

            decimal.TryParse(txtCashPay.Text, out decimal finalCash);
            decimal.TryParse(txtCardPay.Text, out decimal finalCard);
            decimal.TryParse(txtCreditPay.Text, out decimal finalCredit);
            decimal.TryParse(txtDiscountAmount.Text, out decimal finalDisc);

            // Compute currency profile
            var selectedCurr = cmbCurrency.SelectedItem as CurrencyModel;
            if (selectedCurr != null && selectedCurr.Code != "LOCAL")
            {
                SelectedCurrencyCode = selectedCurr.Code;
                // Rate and foreign amount are re-read from the boxes at confirm time. Unparseable
                // text becomes 0 here, and unparseable payment amounts above also count as 0.
                decimal.TryParse(txtExchangeRate.Text, out decimal localRate);
                decimal.TryParse(txtForeignAmount.Text, out decimal typedForeign);

                ExchangeRateUsed = localRate;
                ForeignAmountPaid = typedForeign;
            }

            CashPaid = finalCash;
            CardPaid = finalCard;
            CreditPaid = finalCredit;
            DiscountAmount = finalDisc;
            ActionType = "Pay";

            // Hold also returns true, so callers must check ActionType to tell a payment from a
            // hold.
            DialogResult = true;
            Close();
        }

        private void BtnHold_Click(object sender, RoutedEventArgs e)
        {
            // CashPaid, CardPaid and CreditPaid stay at zero, though DiscountAmount may already
            // hold a discount set through RecalculateNetTotal.
            ActionType = "Hold";
            DialogResult = true; 
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ActionType = "Cancel";
            DialogResult = false;
            Close();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Looks only at the characters of each typed piece of text, not at the format of the
            // whole box, so text with two dots can still be built. The TryParse calls elsewhere
            // treat such text as 0.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text); 
        }

        private void BtnCloseX_Click(object sender, RoutedEventArgs e)
        {
            BtnCancel_Click(null, null);
        }
    }

    /// <summary>
    /// Plain data holder with no change notification, so bound views will not see later edits.
    /// </summary>
    public class POSProductDisplay
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string? ImagePath { get; set; }
        public string? ButtonColor { get; set; }
        public bool IsComposite { get; set; }
        public bool IsService { get; set; }
        public decimal DisplayPrice { get; set; }
    }

    /// <summary>
    /// Raises PropertyChanged so that bound price and total columns refresh when Price or Quantity
    /// changes.
    /// </summary>
    public class CartItem : System.ComponentModel.INotifyPropertyChanged
    {
        public int ProductID { get; set; }
        public string ProductName { get; set; } = null!;
        public bool IsLargeUnit { get; set; } = false;

        private decimal _price;
        public decimal Price
        {
            get => _price;
            // Total, PriceDisplay and TotalDisplay have no backing fields, so the setter also
            // raises change events for those names.
            set { _price = value; OnPropertyChanged("Price"); OnPropertyChanged("Total"); OnPropertyChanged("PriceDisplay"); OnPropertyChanged("TotalDisplay"); }
        }

        public decimal ConversionFactor { get; set; } = 1m;
        public string UnitName { get; set; } = "قطعة";

        private decimal _quantity;
        public decimal Quantity
        {
            get => _quantity;
            // A change in quantity leaves PriceDisplay as it is, so that name is not raised here.
            set { _quantity = value; OnPropertyChanged("Quantity"); OnPropertyChanged("Total"); OnPropertyChanged("TotalDisplay"); }
        }

        public decimal CostPrice { get; set; }
        /// <summary>
        /// Scales cost by ConversionFactor. For example, a cost of 2 with factor 12 and quantity 3
        /// gives 72. No change notification is raised for this property.
        /// </summary>
        public decimal TotalCost => CostPrice * ConversionFactor * Quantity;

        public decimal Total => Price * Quantity;

        public string PriceDisplay => $"{App.CurrencySymbol} {Price:N2}";
        public string TotalDisplay => $"{App.CurrencySymbol} {Total:N2}";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
