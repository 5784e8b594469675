/*
 * Lets the user list memory areas as hexadecimal address/length pairs and pick an output .mot
 * file, then hands the parsed pairs and the file name to ReadAreasAction and hides itself. Each
 * area is a horizontal StackPanel row built in code inside the readAreas panel. Its children sit
 * at fixed positions, with the address TextBox at index 2 and the length TextBox at index 5, and
 * both the row check in AddReadArea and the parsing in GetReadAreas rely on them. Initialize
 * rebuilds the rows from preset string pairs only when it receives a different sequence, and the
 * dialog is hidden rather than closed so it can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Calvoro.PT.GUI
{
    /// <summary>
    /// Interaction logic for UploadDialog.xaml
    /// </summary>
    public partial class UploadDialog : Window
    {
        public UploadDialog()
        {
            InitializeComponent();

            // Starts with one blank row so the user has a place to type the first area.
            AddEmptyReadArea();
        }

        public void CloseDlg()
        {
            base.Close();
        }

        private void HideDlg()
        {
            base.Hide();
        }

        /// <summary>
        /// Called with the parsed (address, length) pairs and the output file name when the user
        /// confirms; the dialog itself only collects and checks the input.
        /// </summary>
        public Action<IEnumerable<KeyValuePair<int, int>>, string> ReadAreasAction { get; set; }
        /// <summary>
        /// Last preset list passed to Initialize, kept so that a repeated call with the same
        /// sequence leaves the user's edited rows alone.
        /// </summary>
        private IEnumerable<KeyValuePair <string, string>> FelixReadAreas { get; set; }

        private void ReadButton_Click(object sender, RoutedEventArgs e)
        {
            if (fileNameTextBox.Text == "")
            {
                MessageBox.Show("Please, specify the name of the output file");
                return;
            }

            // GetReadAreas is lazy, so every Where and Count below reads the text boxes again; a
            // null entry marks a row whose address or length isn't hex.
            IEnumerable<KeyValuePair<int, int>?> readAreas = GetReadAreas();

            if (readAreas.Where(readArea => readArea == null).Count() > 0)
            {
                MessageBox.Show("Please, specify valid hex numbers for adress and length fields");
                return;
            }
                
            // The Remove links can delete every row, leaving zero areas, and that case is reported
            // instead of calling the action.
            if (readAreas.Count() > 0)
            {
                // The null check above guarantees no nulls remain, so the Where and Select only
                // unwrap the nullable pairs for the action.
                ReadAreasAction(readAreas.Where(readArea => readArea != null).Select(readArea => readArea.Value), fileNameTextBox.Text);
            }
            else
            {
                MessageBox.Show("Please, specify the areas to read");
                return;
            }

            // Reached only after the action ran; each failed check returns early and leaves the
            // dialog open for correction.
            HideDlg();
        }

        /// <summary>
        /// Yields one entry per row: a pair of parsed values, or null when either field fails hex
        /// parsing. For example, address "8000" and length "100" give (32768, 256). The panel list
        /// and each text read go through Dispatcher.Invoke, so the sequence can also be enumerated
        /// off the UI thread.
        /// </summary>
        private IEnumerable<KeyValuePair<int, int>?> GetReadAreas()
        {
            IEnumerable<StackPanel> readAreaPanels = null;
            Dispatcher.Invoke(() =>
            {
                readAreaPanels = readAreas.Children.OfType<StackPanel>().ToList();
            });
            return readAreaPanels.Select(readArea =>
            {
                int? adress = null;
                int? length = null;
                Dispatcher.Invoke((() =>
                {
                    int iAdress;
                    int iLength;
                    // HexNumber accepts bare digits only, so a typed "0x" prefix fails, which is
                    // why the prefix is shown as a gray label instead. Eight digits fill the int,
                    // so "FFFFFFFF" parses as -1, and nine or more significant digits fail.
                    if (int.TryParse(((TextBox)readArea.Children[2]).Text, System.Globalization.NumberStyles.HexNumber, null, out iAdress)
                        && int.TryParse(((TextBox)readArea.Children[5]).Text, System.Globalization.NumberStyles.HexNumber, null, out iLength))
                    {
                        adress = iAdress;
                        length = iLength;
                    }
                }));

                return (adress != null && length != null) ? new KeyValuePair<int, int>(adress.Value, length.Value) : new KeyValuePair<int, int>?();
            });
        }

        private void AddEmptyReadArea()
        {
            AddReadArea("", "");
        }

        /// <summary>
        /// Appends a row prefilled with the given strings, but only when the current last row holds
        /// valid hex in both fields; otherwise it opens warningPopUp and adds nothing. Clicking Add
        /// under a still-blank row therefore shows the popup. During InitializeReadAreas, a preset
        /// pair that isn't valid hex stops every later pair from being added.
        /// </summary>
        private void AddReadArea(string address, string length)
        {            
            StackPanel lastReadAreaControl = readAreas.Children.OfType<StackPanel>().LastOrDefault();

            if (lastReadAreaControl != null
                && (!Utils.isValidHexNumber(((TextBox)lastReadAreaControl.Children[2]).Text) || !Utils.isValidHexNumber(((TextBox)lastReadAreaControl.Children[5]).Text)))
            {
                warningPopUp.IsOpen = true;
                return;
            }

            // Child order matters: labels at 0 and 1, the address box at 2, labels at 3 and 4, the
            // length box at 5, and the Remove link at 6.
            StackPanel readAreaControl = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            readAreaControl.Children.Add(new Label { Content = "Address:", Margin = new Thickness(0, 5, 0, 0) });
            readAreaControl.Children.Add(new Label { Content = "0x", Margin = new Thickness(10, 5, 0, 0), Foreground = new SolidColorBrush(Colors.Gray) });
            TextBox addressTextBox = new TextBox { Height = 25, Width = 100, Margin = new Thickness(0, 5, 20, 0), Text = address };
            // Tints the box as the user types but doesn't block invalid text; the checks in
            // AddReadArea and ReadButton_Click catch that.
            addressTextBox.TextChanged += Utils.ValidateTextBox;
            readAreaControl.Children.Add(addressTextBox);


            readAreaControl.Children.Add(new Label { Content = "Length:", Margin = new Thickness(0, 5, 0, 0) });
            readAreaControl.Children.Add(new Label { Content = "0x", Margin = new Thickness(10, 5, 0, 0), Foreground = new SolidColorBrush(Colors.Gray) });
            TextBox lengthTextBox = new TextBox { Height = 25, Width = 100, Margin = new Thickness(0, 5, 10, 0), Text = length };
            lengthTextBox.TextChanged += Utils.ValidateTextBox;
            readAreaControl.Children.Add(lengthTextBox);

            Label removeLabel = new Label
            {
                Content = Utils.CreateUnderlinedTextBlock("Remove"),
                Foreground = new SolidColorBrush(Colors.Blue),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0,5,0,0)
            };

            // Removes this row from its parent panel. The last remaining row can be removed too,
            // leaving the list empty until Add is used.
            removeLabel.MouseUp += (object sender, MouseButtonEventArgs e) =>
            {
                StackPanel controlToRemove = (StackPanel)((Label)sender).Parent;
                ((StackPanel)controlToRemove.Parent).Children.Remove(controlToRemove);
            };

            readAreaControl.Children.Add(removeLabel);
            readAreas.Children.Add(readAreaControl);
        }

        /// <summary>
        /// Clears the file name on every call. Rows are rebuilt only when readAreas.Equals reports
        /// a sequence different from the stored one, so passing the same instance again keeps the
        /// rows as the user left them.
        /// </summary>
        public void Initialize(IEnumerable<KeyValuePair<string, string>> readAreas)
        {
            fileNameTextBox.Text = string.Empty;

            if (!readAreas.Equals(this.FelixReadAreas))
            {
                this.FelixReadAreas = readAreas;
                InitializeReadAreas();
            }
        }

        private void InitializeReadAreas()
        {
            this.readAreas.Children.Clear();

            foreach (var item in this.FelixReadAreas)
            {
                AddReadArea(item.Key, item.Value);
            }

            // An empty preset list still leaves one blank row to type into.
            if (this.readAreas.Children.Count == 0)
            {
                AddEmptyReadArea();
            }
        }

        private void AddAreaButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            AddEmptyReadArea();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();

            // Suggests flash.mot; the chosen full path goes into the text box, where it can still
            // be edited.
            dialog.FileName = "flash";
            dialog.DefaultExt = ".mot";
            dialog.Filter = "mot files (.mot)|*.mot";

            if (dialog.ShowDialog() == true)
            {
                fileNameTextBox.Text = dialog.FileName;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            HideDlg();
        }   
    }
}
