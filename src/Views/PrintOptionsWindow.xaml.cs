/*
 * Modal dialog that records which documents to print and reports print or skip through
 * DialogResult.
 */
using System.Windows;

namespace Jaltatec.Views
{
    public partial class PrintOptionsWindow : Window
    {
        public bool PrintInvoice { get; private set; }
        public bool PrintDeliveryNote { get; private set; }

        public PrintOptionsWindow()
        {
            InitializeComponent();
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate box counts as unchecked.
            PrintInvoice = chkInvoice.IsChecked == true;
            PrintDeliveryNote = chkDeliveryNote.IsChecked == true;
            // Both flags are set before DialogResult, so a caller seeing true reads final values.
            DialogResult = true;
            Close();
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
