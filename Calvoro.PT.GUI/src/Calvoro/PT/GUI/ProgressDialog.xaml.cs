/*
 * Shows progress for work reported through IProgressCallback. Each callback queues its UI update
 * on the application dispatcher and returns at once, so callers on any thread never wait. The
 * control starts hidden and appears on StartProgress or on the first progress report.
 * OnProgressFinished hides it and resets the bar to zero.
 */
using Calvoro.PT.Core;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Calvoro.PT.GUI
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : UserControl, IProgressCallback
    {
        private UIElement _parent;

        public ProgressDialog()
        {
            InitializeComponent();
            this.Visibility = Visibility.Hidden;
        }


        public void SetParent(UIElement parent)
        {
            this._parent = parent;
        }

        public void StartProgress(string description)
        {
            DoAction(() =>
            {
                this.headingLabel.Content = description;
                this.Visibility = Visibility.Visible;
            });
        }

        public void OnProgress(int overallProgressPercent)
        {

            DoAction(() =>
            {
                // Shows the dialog even when progress arrives without a StartProgress call.
                if(this.Visibility == Visibility.Hidden)
                {
                    this.Visibility = Visibility.Visible;
                }
                this.progressBar.Value = overallProgressPercent;
                // For 42 the label reads "42%".
                this.progressLabel.Content = overallProgressPercent.ToString() + "%";
            });
        }

        public void OnProgressFinished()
        {

            DoAction(() =>
            {
                HideDialog();
            });
        }

        private void HideDialog()
        {
            // Runs on the UI thread, so the final value stays on screen for 300 ms while the
            // thread is blocked.
            Thread.Sleep(300);
            this.progressLabel.Content = "0%";
            this.progressBar.Value = 0;
            this.Visibility = Visibility.Hidden;
        }


        private void DoAction(Action action)
        {
            Application.Current.Dispatcher.InvokeAsync(action);
        }
    }
}
