/*
 * Represents one product row in a stock count, comparing the recorded SystemQty with the counted
 * ActualQty and pricing the gap at UnitCost for display. DifferenceQty, the shortage and surplus
 * flags and both display strings are recomputed from those values on every read; only ActualQty
 * and Reason raise change notifications.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace Jaltatec.Views
{
    public class AdjustmentItem : INotifyPropertyChanged
    {
        private ComboBoxItem _reason;
        private decimal _actualQty;

        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal SystemQty { get; set; }
        // A re-scan or an edit in the grid refreshes the count and its difference cost.
        public decimal ActualQty
        {
            get => _actualQty;
            set
            {
                _actualQty = value;
                OnPropertyChanged(nameof(ActualQty));
                OnPropertyChanged(nameof(DifferenceCost));
            }
        }

        // سعر التكلفة
        public decimal UnitCost { get; set; }

        // سبب المطابقة
        public ComboBoxItem Reason
        {
            get => _reason;
            set
            {
                _reason = value;
                OnPropertyChanged(nameof(Reason));
            }
        }

        // حسابات العرض
        public decimal DifferenceQty => ActualQty - SystemQty;

        public string DifferenceDisplay
        {
            get
            {
                // A shortage already formats with its minus sign, so only a surplus gets an
                // explicit plus; e.g. system 10 and actual 7 show -3 with the shortage label.
                if (IsShortage) return $"{DifferenceQty} (عجز)";
                if (IsSurplus) return $"+{DifferenceQty} (زيادة)";
                return "مطابق";
            }
        }

        // المبلغ المعرض للخطر
        public decimal DifferenceCost => System.Math.Abs(DifferenceQty) * UnitCost;

        public string DifferenceCostDisplay
        {
            get
            {
                // DifferenceCost is never negative, so the sign comes from the flags; e.g. 3 short
                // at cost 2.50 shows the minus, App.CurrencySymbol and 7.50, while a match shows
                // plain 0.00.
                if (IsShortage) return $"- {App.CurrencySymbol} {DifferenceCost:N2}"; 
                if (IsSurplus) return $"+ {App.CurrencySymbol} {DifferenceCost:N2}";
                return "0.00";
            }
        }

        /// <summary>
        /// A zero difference makes both flags false, which selects the matched texts.
        /// </summary>
        public bool IsShortage => DifferenceQty < 0;
        public bool IsSurplus => DifferenceQty > 0;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
