/*
 * Shows messages and OK/Cancel questions as an in-window overlay for one device port, implementing
 * IUserInteraction. Each public call first goes through InitOkDialog or InitYesNoDialog, which end
 * any dialog still open, create a fresh _buttonClickTcs and build the buttons. DoInform or DoAsk
 * then fill in the heading and text and make the overlay visible. Ask awaits the completion
 * source, which a button click or the next Init* call completes, and reads the answer from
 * result_. Every UI change goes through DoAction, so these methods can be called from worker
 * threads.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using Calvoro.PT.Core;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calvoro.PT.GUI
{
    public partial class UserDialog : UserControl, IUserInteraction
    {
        #region constructor

        public UserDialog()
        {
            InitializeComponent();

            // Starts hidden; ShowDialog makes it visible and HideDialog hides it again.
            Visibility = Visibility.Hidden;
        }
        
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if(Visibility == Visibility.Visible)
            {
                return;
            }
        }
        #endregion

        /// <summary>
        /// Answer to the current question: true for OK, false for Cancel, and null while unanswered
        /// or after DoAsk has read it.
        /// </summary>
        private bool? result_;
        /// <summary>
        /// Recreated by each Init* call and completed by that dialog's buttons, or by the next
        /// Init* call.
        /// </summary>
        private TaskCompletionSource<bool> _buttonClickTcs;

        public string Port { get; set; }

        private UIElement _parent;

        public void SetParent(UIElement parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Only Ask waits for a button; Inform, Warn and Error return as soon as the overlay is
        /// shown.
        /// </summary>
        public async Task<bool> Ask(string message, [CallerMemberName] string callerName = null)
        {
            InitYesNoDialog(DialogType.AskDialog);
            return await DoAsk(message);
        }

        public void Inform(string message)
        {
            InitOkDialog(DialogType.InformDialog);
            DoInform(message);
        }

        public void Warn(string message)
        {
            InitOkDialog(DialogType.WarnDialog);
            DoInform(message);
        }

        public void Error(string message)
        {
            InitOkDialog(DialogType.ErrorDialog);
            DoInform(message);
        }

        private void DoInform(string message)
        {
            DoAction(() =>
            {
                // Port is read when the message is shown, so it must be set before the call for
                // the heading to name it.
                headingLabel.Content = "PB device on port " + Port;
                messageLabel.Text = message;
            });
            ShowDialog();
        }

        private async Task<bool> DoAsk(string message)
        {
            DoAction(() =>
            {
                headingLabel.Content = "PB device on port " + Port;
                messageLabel.Text = message;
            });
            ShowDialog();
            await WaitForButtonClickAsync();

            // If EndPendingDialog ended the wait rather than a button, result_ is still null and
            // the question counts as declined. Resetting it keeps an old answer from leaking into
            // the next question.
            bool result = result_ == true;
            result_ = null;

            return result;
        }
        private Task WaitForButtonClickAsync()
        {
            return _buttonClickTcs.Task;
        }

        /// <summary>
        /// Resolves to a resource packed into the Calvoro.PT.GUI assembly.
        /// </summary>
        private ImageSource GetImageSourceFromResource(string psResourceName)
                => BitmapFrame.Create(new Uri(@"pack://application:,,,/Calvoro.PT.GUI;component/" + psResourceName, UriKind.RelativeOrAbsolute));

        private void InitYesNoDialog(DialogType dialogType)
        {
            EndPendingDialog();
            // Created outside DoAction so the task exists before any button can complete it and
            // before DoAsk awaits it.
            _buttonClickTcs = new TaskCompletionSource<bool>();
            DoAction(() =>
            {
                InitImage(dialogType);

                Button okButton = new Button
                {
                    Content = "OK",
                    Margin = new Thickness(10, 0, 5, 0),
                    Width = 75,
                    Height = 23,
                    Focusable = true,
                    IsDefault = true
                };
                
                Button cancelButton = new Button
                {
                    Content = "Cancel",
                    Margin = new Thickness(5, 0, 10, 0),
                    Width = 75,
                    Height = 23,
                    Focusable = true
                };

                // result_ is set before completing the task because the awaiting DoAsk may resume
                // as soon as TrySetResult runs and reads result_ right away.
                okButton.Click += (s, e) =>
                {
                    result_ = true;
                    _buttonClickTcs.TrySetResult(true);
                    HideDialog();
                };

                cancelButton.Click += (s, e) =>
                {
                    result_ = false;
                    // Cancel completes the same task with true as well; the answer travels only
                    // through result_.
                    _buttonClickTcs.TrySetResult(true);
                    HideDialog();
                };

                buttonStack.Children.Add(okButton);
                buttonStack.Children.Add(cancelButton);
            });
        }

        private void InitOkDialog(DialogType dialogType)
        {
            EndPendingDialog();
            _buttonClickTcs = new TaskCompletionSource<bool>();
            DoAction(() =>
            {
                InitImage(dialogType);

                Button okButton = new Button
                {
                    Content = "OK",
                    Margin = new Thickness(10, 0, 10, 0),
                    Width = 75,
                    Height = 23,
                    Focusable = true,
                    IsDefault = true
                };

                Grid.SetRow(okButton, 2);

                okButton.Click += (s, e) =>
                {
                    HideDialog();
                    _buttonClickTcs.TrySetResult(true);
                };

                buttonStack.Children.Add(okButton);
            });
        }      

        private void InitImage(DialogType dialogType)
        {
            switch (dialogType)
            {
                case DialogType.AskDialog:
                    messageImage.Source = GetImageSourceFromResource(@"images/ask.png");
                    break;
                case DialogType.ErrorDialog:
                    messageImage.Source = GetImageSourceFromResource(@"images/error.png");
                    break;
                case DialogType.InformDialog:
                    messageImage.Source = GetImageSourceFromResource(@"images/inform.png");
                    break;
                case DialogType.WarnDialog:
                    messageImage.Source = GetImageSourceFromResource(@"images/warn.png");
                    break;
            }
        }

        private void ShowDialog()
        {
            DoAction(() =>
            {
                Visibility = Visibility.Visible;
                // Focuses the first button, which is OK in both layouts, so the keyboard acts on
                // it straight away.
                Keyboard.Focus(buttonStack.Children.OfType<Button>().FirstOrDefault());
            });
        }

        /// <summary>
        /// A question still waiting is answered as cancelled, and its buttons go, before a new
        /// message replaces it.
        /// </summary>
        private void EndPendingDialog()
        {
            // TrySetResult does nothing harmful when the task is already completed, and the null
            // check covers the case where no dialog has been shown yet.
            _buttonClickTcs?.TrySetResult(true);
            HideDialog();
        }

        public void HideDialog()
        {
            DoAction(() =>
            {
                // Clearing the buttons lets the next Init* call add a fresh set without leaving
                // the old ones behind.
                buttonStack.Children.Clear();
                Visibility = Visibility.Hidden;
            });
        }

        private void DoAction(Action action)
        {
            // Invoke is synchronous and Send is the highest dispatcher priority, so the change has
            // taken effect before the caller continues; on the UI thread the action runs inline.
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Send, action);
        }

        /// <summary>
        /// Selects the icon in InitImage; AskDialog gets the OK/Cancel pair and the others a single
        /// OK button.
        /// </summary>
        enum DialogType
        { 
            InformDialog,
            AskDialog,
            WarnDialog,
            ErrorDialog
        }
    }
}
