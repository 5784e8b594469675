/*
 * Offers the user an update by comparing the running tool and firmware versions from CoreLogic
 * with the ones parsed from the given installer URL, and downloads the installer if the user
 * accepts. Text, IsOkEnabled and Progress raise PropertyChanged, so the XAML, bound through a
 * DataContext set to this control, follows each change. OnOkButton runs the download with a
 * cancellation token that OnCancelButton and OnWindowClosing cancel, and it closes the hosting
 * window when the download ends.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Calvoro.PT.Core;
using Calvoro.PT.GUI.Services;

namespace Calvoro.PT.GUI
{
    public partial class VersionWarning : UserControl, INotifyPropertyChanged
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until OK starts a download; the cancel and closing handlers check for that.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;
        readonly int remoteVersionMajor, remoteVersionMinor;
        readonly int remoteFwVersionMajor, remoteFwVersionMinor;

        public string Text { get => text; set
            {
                text = value;
                OnPropertyChanged();
            } 
        }

        public bool IsOkEnabled
        {
            get => okButtonEnabled;
            set
            {
                okButtonEnabled = value;
                OnPropertyChanged();
            }
        }

        public int Progress
        { 
            get => progress; 
            set
            {
                progress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True once OK is pressed, even if the download then fails; false after Cancel.
        /// </summary>
        public bool DialogResult { get; private set; }

        int progress;
        string text;
        readonly string fileUrl;
        bool okButtonEnabled;

        public VersionWarning(string installerSasUrl)
        {
            fileUrl = installerSasUrl;

            // The version numbers are parsed from the URL string itself. A null result makes
            // construction fail, so callers must be ready for an ArgumentException.
            var versions = InstallerService.ParseVersionResponce(installerSasUrl);
            if (versions != null)
            {
                (remoteVersionMajor, remoteVersionMinor, remoteFwVersionMajor, remoteFwVersionMinor) = versions.Value;
            }
            else
            {
                throw new ArgumentException("The responce format from version check endpoint is invalid.");
            }

            // The properties are set before InitializeComponent and DataContext, so the first
            // binding pass already reads the finished text.
            IsOkEnabled = true;
            Progress = 0;
            Text = $"Your current programming tool version is {CoreLogic.GuiVersionMajor}.{CoreLogic.GuiVersionMinor} with built-in firmware {CoreLogic.FwVersionMajor}.{CoreLogic.FwVersionMinor}. " +
                $"Latest released version is {remoteVersionMajor}.{remoteVersionMinor} with firmware {remoteFwVersionMajor}.{remoteFwVersionMinor}. " +
                $"Would you like to install update now?";

            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// An async void event handler, so download exceptions are caught below because nothing
        /// awaits this method.
        /// </summary>
        public async void OnOkButton(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            IsOkEnabled = false;

            Text = "Downloading latest version...";
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            try
            {
                // Progress<int> posts each report to the context it was created on, here the UI
                // thread, so the bound properties change on that thread.
                var progress = new Progress<int>((int percent) =>
                {
                    Progress = percent;
                    Text = $"Downloaded {percent}%";
                });

                await InstallerService.DownloadFileAsync(fileUrl, progress, token);
            }
            catch(Exception ex)
            {
                log.Error("Error while downloading an installer: " + ex.Message);
            }
            finally
            {
                // The window closes after success and after failure alike.
                Window.GetWindow(this).Close();
            }
        }

        public void OnCancelButton(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }

            // Cancels any running download before closing; the null-conditional call tolerates the
            // control not being hosted in a window.
            Window.GetWindow(this)?.Close();
        }

        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Stops a download that is still running when the window is closed other than through
            // the buttons.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
