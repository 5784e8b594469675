/*
 * Dialog that collects a download function code through binding on CodeValue and, on OK, stores it
 * encrypted for the active environment through AppConfigHelper.
 */
using System.Windows;
using Calvoro.PT.GUI;

namespace PTGUI
{
    public partial class EnterCodeDialog : Window
    {
        public string? CodeValue { get; set; }

        public EnterCodeDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty or unset input closes with DialogResult false and saves nothing.
            if (string.IsNullOrEmpty(CodeValue))
            {
                DialogResult = false;
            }
            else
            {
                AppConfigHelper.SaveAzureDownloadFunctionCode(CodeValue);
                DialogResult = true;
            }

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
