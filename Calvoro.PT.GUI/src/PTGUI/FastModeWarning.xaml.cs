/*
 * User control that shows a fixed warning about high-speed communication with the programming box.
 * It uses itself as its DataContext, so the text and the DontShowAgain flag bind directly. Each
 * set of the flag raises PropertyChanged for the binding. The OK handler closes whichever window
 * hosts the control.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PTGUI
{
    public partial class FastModeWarning : UserControl, INotifyPropertyChanged
    {
        private bool _dontShowAgain = false;

        public event PropertyChangedEventHandler? PropertyChanged;
        public string WarningText
        {
            get
            {
                return "   Please notice that High Speed communication with the Programming Box is enabled by default. In case there is any problem with the communication, High Speed mode should be disabled." +
                    " Use the checkbox above the button Connect/Disconnect to disable High Speed mode." +
                    " Changing speed mode is available only in disconnected state.";
            }
        }
        public bool DontShowAgain
        {
            get => _dontShowAgain;
            set {
                // Notification is raised on every set, even when the value is unchanged.
                _dontShowAgain = value;
                OnPropertyChanged("DontShowAgain");
            }
        }

        public FastModeWarning()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void OnOkButton(object sender, RoutedEventArgs e)
        {
            // The control must sit inside a Window when OK is clicked; closing that window is its
            // only effect.
            Window.GetWindow(this).Close();
        }

        private void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local so the check and the call use the same handlers
            // even if one unsubscribes in between.
            PropertyChangedEventHandler? handler = PropertyChanged;
            if (handler != null)
            {
                //Notify classes that are monitoring the INotifyPropertyChanged event that the value has changed
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
