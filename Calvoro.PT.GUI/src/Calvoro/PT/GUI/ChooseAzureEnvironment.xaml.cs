/*
 * Dialog that lets the user pick Dev, Test or Prod as the active environment. The three checkboxes
 * act as one choice: each checked handler ticks its own box, clears the other two and records the
 * name in selectedEnvironment. The constructor preselects the saved setting. OK saves the choice
 * and, when it differs from the starting one, signs out any OneConnect user and refreshes that
 * service's settings; DialogResult becomes true only in that case.
 */
using System.Windows;
using Calvoro.PT.GUI.Services;

namespace Calvoro.PT.GUI
{
    public partial class ChooseAzureEnvironment : Window
    {
        /// <summary>
        /// Kept unchanged after construction so OK can tell whether the user switched environments.
        /// </summary>
        private string initialEnvironment = "Test";
        private string selectedEnvironment = "Test";
        public ChooseAzureEnvironment()
        {
            InitializeComponent();

            this.DataContext = this;

            string? currentEnvironment = AppConfigHelper.GetValueSetting("SelectedEnvironment");
            if (!string.IsNullOrEmpty(currentEnvironment))
            {
                selectedEnvironment = currentEnvironment;
                initialEnvironment = currentEnvironment;
            }

            // An unrecognised stored name checks no box, while selectedEnvironment keeps it, so OK
            // writes it back unchanged.
            switch (selectedEnvironment)
            {
                case "Dev":
                    devCheckBox.IsChecked = true;
                    devCheckBox_checked(devCheckBox, new RoutedEventArgs());
                    break;
                case "Test":
                    testCheckBox.IsChecked = true;
                    testCheckBox_checked(testCheckBox, new RoutedEventArgs());
                    break;
                case "Prod":
                    prodCheckBox.IsChecked = true;
                    prodCheckBox_checked(prodCheckBox, new RoutedEventArgs());
                    break;
                default:
                    break;
            }
        }

        public void devCheckBox_checked(object sender, RoutedEventArgs e)
        {
            devCheckBox.IsChecked = true;
            selectedEnvironment = "Dev";
            testCheckBox.IsChecked = false;
            prodCheckBox.IsChecked = false;
        }

        private void testCheckBox_checked(object sender, RoutedEventArgs e)
        {
            testCheckBox.IsChecked = true;
            selectedEnvironment = "Test";
            devCheckBox.IsChecked = false;
            prodCheckBox.IsChecked = false;
        }

        private void prodCheckBox_checked(object sender, RoutedEventArgs e)
        {
            prodCheckBox.IsChecked = true;
            selectedEnvironment = "Prod";
            testCheckBox.IsChecked = false;
            devCheckBox.IsChecked = false;
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The setting is saved even when the choice did not change.
            AppConfigHelper.SaveSetting("SelectedEnvironment", selectedEnvironment);
            if (!initialEnvironment.Equals(selectedEnvironment))
            {
                // Setting DialogResult throws unless the window was opened with ShowDialog, and in
                // that case closes it, so the sign-out below runs after the dialog has returned.
                this.DialogResult = true;
                var (userEmail, idToken) = await OneConnectAuthorizationService.GetAuthorizedUser(); // if there was a logged user to One Connect, sign out from current environment
                if (string.IsNullOrEmpty(userEmail) == false)
                {
                    await OneConnectAuthorizationService.SignOutAsync();
                }
                // Runs after the new environment has been saved above.
                OneConnectAuthorizationService.UpdateSettings();
            }

            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the saved environment untouched.
            this.DialogResult = false;
            this.Close();
        }
    }
}
