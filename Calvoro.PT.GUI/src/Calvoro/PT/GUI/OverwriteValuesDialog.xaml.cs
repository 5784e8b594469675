/*
 * Shows overwrite records as a read-only list. The constructor turns each record into one
 * horizontal row of labelled text boxes and appends the row to overwriteValuesPanel. Address and
 * repeat count are printed in uppercase hexadecimal, and the data string is shown unchanged. The
 * OK button just closes the window.
 */
using Calvoro.PT.Core;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Calvoro.PT.GUI
{
    /// <summary>
    /// Interaction logic for OverwriteValuesDialog.xaml
    /// </summary>
    public partial class OverwriteValuesDialog : Window
    {
        public OverwriteValuesDialog(IEnumerable<LixFile.OverwriteRecord> overwriteValues)
        {
            InitializeComponent();
            foreach (var value in overwriteValues)
            {
                var sp = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new(15, 10, 0, 0),
                };

                sp.Children.Add(new System.Windows.Controls.Label() { Content = "Address: " });
                // The X format prints uppercase hex without prefix or padding, so an address of
                // 4096 shows as "1000".
                sp.Children.Add(new TextBox() { IsReadOnly = true, Text = string.Format("{0:X}", value.Address), Width = 65 });

                sp.Children.Add(new System.Windows.Controls.Label() { Content = "Value: " });
                sp.Children.Add(new TextBox() { IsReadOnly = true, Text = value.Data, Width = 65 });

                sp.Children.Add(new System.Windows.Controls.Label() { Content = "Repeat: " });
                sp.Children.Add(new TextBox() { IsReadOnly = true, Text = string.Format("{0:X}", value.Repeat), Width = 65 });

                overwriteValuesPanel.Children.Add(sp);
            }
            // Set Focus filter so can't modify hardcoded
            okButton.Focus();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written back, since every box is read-only.
            Close();
        }
    }
}
