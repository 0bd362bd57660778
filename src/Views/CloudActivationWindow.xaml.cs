using System.Windows;

namespace Jaltatec.Views
{
    public partial class CloudActivationWindow : Window
    {
        public CloudActivationWindow()
        {
            InitializeComponent();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Same activation as the startup wizard; success closes the dialog with true
            if (StartupWizardWindow.ActivateCloudKey(txtCloudKey.Text.Trim()))
            {
                DialogResult = true;
            }
        }
    }
}
