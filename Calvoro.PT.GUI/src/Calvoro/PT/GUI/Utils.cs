/*
 * Shared helpers for the dialogs' code-built controls: hex checking with live tinting of text
 * boxes, and the underlined text used for link-like labels.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calvoro.PT.GUI {
    public class Utils {
        /// <summary>
        /// Attached as a TextChanged handler; it turns the box light pink while its text isn't hex
        /// and white once it is.
        /// </summary>
        public static void ValidateTextBox(object sender, TextChangedEventArgs args) {
            var textBox = sender as TextBox;
            if (isValidHexNumber(textBox.Text))
            {
                textBox.Background = new SolidColorBrush(Colors.White);
            }
            else
            {
                textBox.Background = new SolidColorBrush(Colors.LightPink);
            }
        }

        public static bool isValidHexNumber(string number)
        {
            // The whole string must be one or more hex digits with no prefix or spaces: "1aF"
            // passes, while "0x10" and an empty string fail. The end anchor still allows one
            // trailing newline.
            return Regex.IsMatch(number, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        public static TextBlock CreateUnderlinedTextBlock(string text)
        {
            TextDecoration td = new TextDecoration();
            td.Pen = new Pen(Brushes.Gray, 1);
            td.PenThicknessUnit = TextDecorationUnit.FontRecommended;

            TextDecorationCollection tdc = new TextDecorationCollection();
            tdc.Add(td);

            return new TextBlock
            {
                TextDecorations = tdc,
                Text = text
            };
        }
    }
}
