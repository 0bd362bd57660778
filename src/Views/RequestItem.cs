/*
 * One line of a material request: a barcode, a product name and a quantity. Only Quantity raises
 * PropertyChanged, so a merged quantity updates the bound grid, while later changes to Barcode or
 * ProductName would not show.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Jaltatec.Models;

namespace Jaltatec.Views
{
    public class RequestItem : INotifyPropertyChanged
    {
        private decimal _quantity;

        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); }
        }



        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
