using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace Calvoro.PT.GUI
{
    /// <summary>
    /// Shows one help page, a file beside the program. Closing it by hand only hides it, so it can
    /// be shown again; CloseDlg closes it for good when the main window closes.
    /// </summary>
    public partial class HelpDialog : Window
    {
        private bool closing_;

        public string HelpFile { get; set; }

        public HelpDialog()
        {
            InitializeComponent();
        }

        public void ShowDlg()
        {
            browser.Navigate(new Uri(Path.Combine(AppContext.BaseDirectory, HelpFile)));
            Show();
            Activate();
        }

        public void CloseDlg()
        {
            closing_ = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!closing_)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
