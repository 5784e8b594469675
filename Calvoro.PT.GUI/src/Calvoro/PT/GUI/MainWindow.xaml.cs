/*
 * Runs the main window of the programming tool. It starts a USB device-change monitor, passes the
 * detected ports to the connection status control, and keeps one WorkspaceControl per listed port
 * in portNameToWorkspaceDict_. Events from the connection control and from each workspace
 * (firmware, lix, erase, compare, program, flash upload) are sent to the static CoreLogic
 * instance, and most of them first disable the connection button. CoreLogic calls back through the
 * IWorkspaceManager members to get the per-port workspace under several interfaces, and
 * OnOperationFinished turns the button back on. On load the window removes a leftover installer,
 * offers an update and may show a fast mode warning. On close it saves the fast mode choice,
 * disposes the monitor and disconnects each port in the map.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using log4net.Config;
using Calvoro.PT.Core;
using Calvoro.PT.GUI.Services;
using Microsoft.Win32;

using MessageBox = System.Windows.MessageBox;

#endregion

namespace Calvoro.PT.GUI
{
    public partial class MainWindow : IWorkspaceManager
    {
        /// <summary>
        /// Logger named after the declaring type, which is MainWindow.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so creating a second MainWindow would replace the instance for all of them. The
        /// constructor builds it with this window as its workspace manager.
        /// </summary>
        private static CoreLogic coreLogic_;

        /// <summary>
        /// Maps a port name to its workspace. The members below read it with the indexer, so a port
        /// that is not in the current map throws KeyNotFoundException.
        /// DevicesListUpdatedEventHandler replaces the whole dictionary instead of editing it.
        /// </summary>
        private Dictionary<string, WorkspaceControl> portNameToWorkspaceDict_;

        private const int WM_DEVICECHANGE = 0x219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVEPENDING = 0x8003;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// With GUI version 2.1 and revision 7 this gives " (2.1 build 7)". Only the About text
        /// uses it.
        /// </summary>
        private readonly string buildVersionString = string.Format(@" ({0}.{1} build {2})", CoreLogic.GuiVersionMajor, CoreLogic.GuiVersionMinor, CoreLogic.GuiVersionRevision);
        /// <summary>
        /// Help dialogs are built once with the window and reused on every menu click. OnClosing
        /// closes them.
        /// </summary>
        private readonly HelpDialog errorCodesHelp = new HelpDialog { HelpFile = "error_codes.mht", Width = 1300, Height = 800 };
        private readonly HelpDialog deviceIssuesHelp = new HelpDialog { HelpFile = "device_issues.mht", Width = 650, Height = 800 };
        /// <summary>
        /// Copied from the constructor flag. It is passed to each new WorkspaceControl and exposed
        /// as IsInPlusMode.
        /// </summary>
        private bool expertPlusEnabled_;

        private DeviceChangedMonitor m_deviceChangedMonitor;

        /// <summary>
        /// Set only when a lix path was given at startup. ConnectedEventHandler clears it after
        /// opening the file, so only the first connection to complete opens it.
        /// </summary>
        private string lixFileToOpen_;
        /// <summary>
        /// The startup setting. OnLoad compares the user's choice with it so the config is written
        /// only when the choice changes.
        /// </summary>
        private bool showFastModeWarning_;
        /// <summary>
        /// The last port that was asked to connect or reported as connected. The firmware upload
        /// menu programs this port.
        /// </summary>
        private string currentPortName_;
        /// <summary>
        /// The port named at startup. OnDevicesDetected connects it automatically whenever it
        /// appears in the detected list.
        /// </summary>
        private string portName_;

        public int GuiVersionMajor { get { return CoreLogic.GuiVersionMajor; } }
        public int GuiVersionMinor { get { return CoreLogic.GuiVersionMinor; } }
        public bool IsInPlusMode { get { return expertPlusEnabled_; } }

        public bool ShowCloudTab { get; set; }

        public MainWindow(bool expertPlusEnabledFlag, string lixFileToOpen, string portName, bool showFastModeWarning, bool showCloudTab)
        {
            InitializeComponent();
            log.Info("MainWindow initialized.");
            portName_ = portName;
            if (lixFileToOpen != null)
            {
                lixFileToOpen_ = lixFileToOpen;
                log.Info("Lix file to open: " + lixFileToOpen);
            }

            // CoreLogic gets the connection status control and this window as its
            // IWorkspaceManager. It must exist before the monitor starts, because OnDeviceChanged
            // calls it.
            coreLogic_ = new CoreLogic(connectionStatusControl, this);

            portNameToWorkspaceDict_ = new Dictionary<string, WorkspaceControl>();

            m_deviceChangedMonitor = DeviceChangedMonitor.Instance;
            // The two event arguments are passed on as the connected flag and the device count.
            // The handler is attached before Start, so a change raised after starting reaches
            // OnDeviceChanged.
            m_deviceChangedMonitor.DeviceChangeDetected += async (sender, e) =>
                await OnDeviceChanged(sender, e);
            m_deviceChangedMonitor.Start();
            
            // Links the connection control's routed events to the handlers below. Without this,
            // connect, select and list-update requests would do nothing.
            InitializeEventHandlers();

            expertPlusEnabled_ = expertPlusEnabledFlag;
            
            // With GUI 2.1 and firmware 3.4 this appends " v 2.1 (FW 3.4)" to the XAML title.
            Title += string.Format(" v {0}.{1} (FW {2}.{3})", CoreLogic.GuiVersionMajor, CoreLogic.GuiVersionMinor, CoreLogic.FwVersionMajor, CoreLogic.FwVersionMinor);

            showFastModeWarning_ = showFastModeWarning;

            // Firmware upload is offered only in expert-plus mode. The settings menu holds the
            // cloud settings, so it shows with the cloud tab.
            uploadFirmwareItem.Visibility = expertPlusEnabledFlag ? Visibility.Visible : Visibility.Collapsed;
            // Settings holds the cloud settings, so it is shown together with the cloud tab.
            // Upload firmware is shown only in expert-plus mode.
            settingsItem.Visibility = showCloudTab ? Visibility.Visible : Visibility.Collapsed;
            
            this.ShowCloudTab = showCloudTab;
        }

        /// <summary>
        /// Startup steps run in a fixed order: remove any leftover installer, check for an update,
        /// then show the optional fast mode warning.
        /// </summary>
        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            // Deletes an installer file left at InstallerService.InstallerPath. A failure to
            // delete is only logged, so startup goes on.
            if (File.Exists(InstallerService.InstallerPath))
            {
                try
                {
                    File.Delete(InstallerService.InstallerPath);
                }
                catch (Exception exc)
                {
                    log.Error("Error during installer cleanup: " + exc.Message);
                }
            }
            // true means the user accepted an update. null (no update) and false (declined or
            // dialog error) both fall through to the fast mode warning.
            bool? updateNeeded = await NeedsAnUpdate();
            if (updateNeeded == true)
            {
                // Waits up to five minutes for the detached installer. On success the process
                // exits with code 0. On failure the method returns, so the fast mode warning is
                // not shown this run.
                bool installSucceeded = await InstallerService.StartDetachedProcess(TimeSpan.FromMinutes(5));
                if (installSucceeded == true)
                {
                    Environment.Exit(0);
                }
                return;
            }

            // The warning appears only when the startup setting asks for it.
            if (showFastModeWarning_ == false)
            {
                return;
            }

            var fastModeWarning = new PTGUI.FastModeWarning();
            var window = new Window
            {
                Owner = this,
                Content = fastModeWarning,
                Title = "Fast mode warning",
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            try
            {
                window.ShowDialog();
                // If the setting was true and the user ticks "don't show again", showWarningAgain
                // is false, which differs from the setting, so "False" is saved. If the user
                // leaves it unticked, nothing is written.
                bool showWarningAgain = !fastModeWarning.DontShowAgain;
                if(showWarningAgain != showFastModeWarning_)
                {
                    AppConfigHelper.SaveSetting("ShowFastModeWarning", showWarningAgain.ToString());
                }
            }
            catch (Exception exc)
            {
                // The inner exception's message is preferred when there is one. The outer message
                // is used only as a fallback.
                string message = exc.Message;
                if (exc.InnerException != null)
                {
                    message = exc.InnerException.Message;
                }
                MessageBox.Show(message, "Error loading device");
            }
        }

        /// <summary>
        /// Hands the change to CoreLogic together with the current fast mode choice. CoreLogic
        /// calls OnDevicesDetected when it has a result.
        /// </summary>
        private async Task OnDeviceChanged(bool connected, uint numDevices)
        {
            await coreLogic_.OnUSBDeviceChanged(connected, numDevices, connectionStatusControl.IsFastMode, (uint res) => 
                OnDevicesDetected(res));
        }

        /// <summary>
        /// Refreshes the device list and may connect a port on its own.
        /// </summary>
        private void OnDevicesDetected(uint res)
        {
            try
            {
                var ports = coreLogic_.Ports;
                connectionStatusControl.UpdateDeviceList(ports);

                // The startup port takes priority whenever it is listed. Because portName_ is
                // kept, every later detection that lists it calls AutomaticConnectDevice again.
                if(!string.IsNullOrEmpty(portName_) && ports.Contains(portName_))
                {
                    coreLogic_.AutomaticConnectDevice(portName_, connectionStatusControl.IsFastMode);
                    connectionStatusControl.SelectFirstDevice();
                }
                else if (ports.Count == 1 && !coreLogic_.ConnectedPorts.Any())
                {
                    // Otherwise a port is connected automatically only when exactly one port
                    // exists and nothing is connected yet. For example, ["COM3"] with no
                    // connections connects COM3, while ["COM3","COM4"] connects nothing.
                    string portName = ports.FirstOrDefault();
                    coreLogic_.AutomaticConnectDevice(portName, connectionStatusControl.IsFastMode);
                    connectionStatusControl.SelectFirstDevice();
                }
            }
            catch (Exception e)
            {
                // Errors from listing or auto-connecting are only logged and never shown to the
                // user.
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Each routed event from the connection status control gets its own handler in this class.
        /// </summary>
        private void InitializeEventHandlers()
        {
            connectionStatusControl.AddHandler(ConnectionStatusControl.ConnectDeviceEvent, new ConnectionEventHandler(ConnectDeviceEventHandler));
            connectionStatusControl.AddHandler(ConnectionStatusControl.DisconnectDeviceEvent, new ConnectionEventHandler(DisconnectDeviceEventHandler));
            connectionStatusControl.AddHandler(ConnectionStatusControl.DevicesListUpdatedEvent, new DeviceListUpdatedEventHandler(DevicesListUpdatedEventHandler));
            connectionStatusControl.AddHandler(ConnectionStatusControl.DeviceSelectedEvent, new ConnectionEventHandler(DeviceSelectedEventHandler));
            connectionStatusControl.AddHandler(ConnectionStatusControl.DeviceUnselectedEvent, new ConnectionEventHandler(DeviceUnselectedEventHandler));
            connectionStatusControl.AddHandler(ConnectionStatusControl.ConnectedEvent, new ConnectionEventHandler(ConnectedEventHandler));
            connectionStatusControl.AddHandler(ConnectionStatusControl.DisconnectedEvent, new ConnectionEventHandler(DisconnectedEventHandler));
        }
        
        private void ConnectDeviceEventHandler(object s, ConnectionEventArgs e)
        {
            log.Info("Connecting " + e.PortName);
            // Recorded before the connect starts, so the firmware upload menu targets this port
            // even if the connect later fails.
            currentPortName_ = e.PortName;
            // Not awaited; ConnectDeviceAsyncSafe catches every exception so a failed connect
            // cannot escape the event handler.
            ConnectDeviceAsyncSafe(e.PortName);
        }

        /// <summary>
        /// Any exception from ConnectDevice ends here. Only a fixed line is logged, without the
        /// exception details.
        /// </summary>
        private async Task ConnectDeviceAsyncSafe(string portName)
        {
            try
            {
                await coreLogic_.ConnectDevice(portName, connectionStatusControl.IsFastMode);
            }
            catch
            {
                log.Error("Error while connecting device");
            }
        }

        private void DisconnectDeviceEventHandler(object s, ConnectionEventArgs e)
        {
            log.Info("Disconnecting " + e.PortName);
            // Asks CoreLogic to disconnect. The workspace is marked disconnected later, in
            // DisconnectedEventHandler.
            coreLogic_.DisconnectDevice(e.PortName);
        }

        private void ConnectedEventHandler(object s, ConnectionEventArgs e)
        {
            currentPortName_ = e.PortName;
            // The port must already be in the map, which DevicesListUpdatedEventHandler fills.
            portNameToWorkspaceDict_[e.PortName].IsConnected = true;
            log.Info("Connection established on port " + currentPortName_);

            if (lixFileToOpen_ != null)
            {
                log.Info("Opening lix file: " + lixFileToOpen_);
                // The startup lix file goes to the workspace of the first port that connects. The
                // field is then cleared so no later connection opens it again.
                portNameToWorkspaceDict_[e.PortName].OpenLixFile(lixFileToOpen_);
                lixFileToOpen_ = null;
            }
        }

        /// <summary>
        /// InvokeAsync queues StartWorkspace on this window's dispatcher, so it runs on the UI
        /// thread whichever thread calls this method. The returned task completes after it has run.
        /// </summary>
        public async Task ConnectionEstablished(string portName)
        {
            // The box's content is read once its firmware is settled.
            await Dispatcher.InvokeAsync(() => portNameToWorkspaceDict_[portName].StartWorkspace());
        }

        public void LixFileLoaded(bool error)
        {
        }

        public async void CheckFinished(bool error)
        {
        }

        private void DisconnectedEventHandler(object s, ConnectionEventArgs e)
        {
            // Only flags the workspace. The drop handler uses this flag to choose a target.
            portNameToWorkspaceDict_[e.PortName].IsConnected = false;
        }

        /// <summary>
        /// Rebuilds the map from the new port list, reusing existing workspaces. For example, an
        /// old map {COM3, COM4} and a new list [COM4, COM5] keep COM4, create COM5 and drop COM3
        /// from the map.
        /// </summary>
        private void DevicesListUpdatedEventHandler(object s, DeviceListUpdatedEventArgs e)
        {
            lock (portNameToWorkspaceDict_)
            {
                Dictionary<string, WorkspaceControl> newWorkspaceDict = new Dictionary<string, WorkspaceControl>();
                foreach (string port in e.Ports)
                {
                    if (portNameToWorkspaceDict_.ContainsKey(port))
                    {
                        newWorkspaceDict.Add(port, portNameToWorkspaceDict_[port]);
                    }
                    else
                    {
                        // New workspaces start hidden and disconnected. DeviceSelectedEventHandler
                        // shows them later.
                        var workspace = new WorkspaceControl(expertPlusEnabled_, ShowCloudTab) { Port = port, Visibility = Visibility.Hidden };
                        InitializeWorkspaceEventHandlers(workspace);
                        workspace.IsConnected = false;

                        // Each workspace is placed in the same grid cell (row 2, column 1), so
                        // visibility decides which one is seen.
                        windowGrid.Children.Add(workspace);
                        Grid.SetRow(workspace, 2);
                        Grid.SetColumn(workspace, 1);

                        newWorkspaceDict.Add(port, workspace);
                    }
                }

                // The new dictionary replaces the old one, so ports missing from e.Ports can no
                // longer be looked up.
                portNameToWorkspaceDict_ = newWorkspaceDict;
            }
        }

        /// <summary>
        /// Routes every request a workspace raises to a handler here, which passes it to CoreLogic
        /// with the workspace's port.
        /// </summary>
        private void InitializeWorkspaceEventHandlers(WorkspaceControl workspace)
        {
            workspace.AddHandler(WorkspaceControl.DownloadFirmwareEvent, new DownloadFirmwareEventHandler(WorkspaceDownloadFirmwareEventHandler));
            workspace.AddHandler(WorkspaceControl.VerifyDeviceTypeEvent, new VerifyTypeEventHandler(WorkspaceVerifyTypeEventHandler));
            workspace.AddHandler(WorkspaceControl.ReadHwIdEvent, new ReadHwIdEventHandler(WorkspaceReadHwIdEventHandler));
            workspace.AddHandler(WorkspaceControl.WorkspaceStartedEvent, new WorkspaceStartedEventHandler(WorkspaceStartedEventHandler));
            workspace.AddHandler(WorkspaceControl.ProgramDeviceEvent, new ProgramDeviceEventHandler(WorkspaceProgramDeviceEventHandler));

            workspace.AddHandler(WorkspaceControl.DownloadLixFileEvent, new DownloadLixFileEventHandler(WorkspaceDownloadLixFileEventHandler));
            workspace.AddHandler(WorkspaceControl.ImageFileSelectedEvent, new ImageFileSelectedEventHandler(WorkspaceImageFileSelectedEventHandler));
            workspace.AddHandler(WorkspaceControl.EraseEvent, new EraseEventHandler(WorkspaceEraseEventHandler));

            workspace.AddHandler(WorkspaceControl.DownloadLixFileAndProgramEvent, new DownloadLixFileEventHandler(WorkspaceDownloadLixFileAndProgramEventHandler));

            workspace.AddHandler(WorkspaceControl.CompareImageEvent, new CompareImageEventHandler(WorkspaceCompareImageEventHandler));

            workspace.AddHandler(WorkspaceControl.UploadFlashEvent, new UploadFlashEventHandler(WorkspaceUploadFlashEventHandler));
        }

        /// <summary>
        /// Like most workspace handlers, this disables the connection button before starting the
        /// operation. OnOperationFinished turns the button back on.
        /// </summary>
        private void WorkspaceUploadFlashEventHandler(object sender, UploadFlashAreasArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.UploadFlash(args.Port, args.ReadAreas, args.FileToSave);
        }

        private async void WorkspaceDownloadLixFileAndProgramEventHandler(object sender, DownloadLixFileEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.DownloadLixFileAndProgram(args.Port, args.FileToDownload, args.IsFromExpertTab);
        }

        private void WorkspaceImageFileSelectedEventHandler(object sender, ImageFileSelectedArgs args)
        {
            // CoreLogic is told about the selection before the file is routed by its type.
            coreLogic_.OnInputFileSelected();

            // A path ending in ".lix" is routed as a lix file. Everything else, including .mot,
            // goes to the hex handler.
            if (WorkspaceControl.IsLixFile(args.FileName))
            {
                coreLogic_.OnLixFileSelected(args.Port, args.FileName, args.IsFromExpertTab, args.IsFromCloudTab);
            }
            else
            {
                coreLogic_.OnHexFileSelected(args.Port, args.FileName);
            }
        }

        /// <summary>
        /// The device type and file come from the workspace that raised the event.
        /// </summary>
        private void WorkspaceDownloadFirmwareEventHandler(object sender, DownloadFirmwareEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.DownloadFirmware(args.Port, args.DeviceType, args.FileToDownload);
        }

        private void WorkspaceDownloadLixFileEventHandler(object sender, DownloadLixFileEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.DownloadLixFile(args.Port, args.FileToDownload, args.IsFromExpertTab);
        }

        private void WorkspaceEraseEventHandler(object sender, WorkspaceControlEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.EraseTargetDevice(args.Port);
        }

        private void WorkspaceCompareImageEventHandler(object sender, WorkspaceControlEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.CompareImage(args.Port);
        }

        private void WorkspaceVerifyTypeEventHandler(object sender, WorkspaceControlEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.VerifyType(args.Port);
        }

        private void WorkspaceReadHwIdEventHandler(object sender, HwIdLookupEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.ReadHwId(args.Port, args.FromCloud);
        }

        /// <summary>
        /// Does not touch the connection button, unlike the operation handlers.
        /// </summary>
        private void WorkspaceStartedEventHandler(object sender, WorkspaceControlEventArgs args)
        {
            coreLogic_.OnWorkspaceStarted(args.Port);
        }

        private void WorkspaceProgramDeviceEventHandler(object sender, WorkspaceControlEventArgs args)
        {
            connectionStatusControl.IsConnectionButtonEnabled(false);
            coreLogic_.ProgramDevice(args.Port, false);
        }

        private void DeviceSelectedEventHandler(object s, ConnectionEventArgs e)
        {
            // Selecting a port shows its workspace. Unselecting hides it, so at most the selected
            // ones are visible in the shared grid cell.
            lock (portNameToWorkspaceDict_)
            {
                portNameToWorkspaceDict_[e.PortName].Visibility = Visibility.Visible;
            }
        }

        private void DeviceUnselectedEventHandler(object s, ConnectionEventArgs e)
        {
            lock (portNameToWorkspaceDict_)
            {
                portNameToWorkspaceDict_[e.PortName].Visibility = Visibility.Hidden;
            }
        }

        #region drag&drop events

        /// <summary>
        /// The drop goes to the first connected workspace, and only the first file is opened, with
        /// OpenLixFile, whatever its extension. If no workspace is connected, the drop does
        /// nothing.
        /// </summary>
        private void Grid_OnFileDrop(object sender, DragEventArgs e)
        {
            // FirstOrDefault on the dictionary returns a default KeyValuePair whose Value is null
            // when no workspace is connected.
            var workspace = portNameToWorkspaceDict_.FirstOrDefault(t => t.Value.IsConnected);
            if (workspace.Value != null)
            {
                var files = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                var file = files.First();
                workspace.Value.OpenLixFile(file);
            }
        }

        private void Grid_OnFileDragOver(object sender, DragEventArgs e)
        {
            CheckIfDropPossible(sender, e);
        }

        private void Grid_OnFileDragEnter(object sender, DragEventArgs e)
        {
            CheckIfDropPossible(sender, e);
        }

        /// <summary>
        /// A drop is allowed only for exactly one file ending in .lix, .hex or .mot. ToLower makes
        /// the check case-insensitive, so "Image.HEX" passes while two files or "a.bin" are
        /// refused.
        /// </summary>
        private void CheckIfDropPossible(object sender, DragEventArgs e)
        {
            string[] allowedExts = new []{ ".lix", ".hex", ".mot" };
            bool isDropPossible = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                isDropPossible = files.Length == 1 && allowedExts.Contains(Path.GetExtension(files[0]).ToLower());
            }
            else
            {
                isDropPossible = false;
            }
            // A refused drop sets Effects to None and marks the event handled. An allowed drop
            // leaves the effects as WPF set them.
            if (!isDropPossible)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Turns the connection button back on after a workspace operation disabled it.
        /// </summary>
        public void OnOperationFinished(bool error, uint transportErrorCode)
        {
            connectionStatusControl.IsConnectionButtonEnabled(true);
        }

        /// <summary>
        /// These five getters return the same WorkspaceControl under different interfaces. Each
        /// takes the dictionary lock, and an unknown port throws KeyNotFoundException.
        /// </summary>
        public IProgressCallback GetProgressCallbackInterface(string portName)
        {
            lock (portNameToWorkspaceDict_)
            {
                return portNameToWorkspaceDict_[portName];
            }
        }

        public IUserInteraction GetUserInteractionInterface(string portName)
        {
            lock (portNameToWorkspaceDict_)
            {
                return portNameToWorkspaceDict_[portName];
            }
        }

        public IWorkspace GetWorkspace(string portName)
        {
            lock (portNameToWorkspaceDict_)
            {
                return portNameToWorkspaceDict_[portName];
            }
        }

        public ILixSettings GetLixSettingsInterface(string portName)
        {
            lock (portNameToWorkspaceDict_)
            {
                return portNameToWorkspaceDict_[portName];
            }
        }

        public IFelixSettings GetFelixSettingsInterface(string portName)
        {
            lock(portNameToWorkspaceDict_)
            {
                return portNameToWorkspaceDict_[portName];
            }
        }

        /// <summary>
        /// Asks for a .hex file and programs it on currentPortName_. A false result shows the
        /// not-connected message.
        /// </summary>
        private async void UploadFirmwareMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = "Hex files(*.hex)|*.hex";
            if (openFileDlg.ShowDialog() == true)
            {
                if (!await coreLogic_.UpdateFirmware(openFileDlg.FileName, currentPortName_, connectionStatusControl.IsFastMode))
                {
                    MessageBox.Show("Can't program device. Device is not connected or session is closed.");
                }
            }
        }

        /// <summary>
        /// When a new environment is confirmed, the User and AuthToken of each workspace are reset
        /// to empty strings.
        /// </summary>
        private void AzureFunctionUrlItem_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ChooseAzureEnvironment();
            dialog.Owner = GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                foreach (var portNameToWorkspace in this.portNameToWorkspaceDict_)
                {
                    portNameToWorkspace.Value.User = string.Empty;
                    portNameToWorkspace.Value.AuthToken = string.Empty;
                }
            }
        }

        private void AccessCodeToAzureMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PTGUI.EnterCodeDialog();
            dialog.Owner = System.Windows.Window.GetWindow(this);
            // Any stored code is decrypted to prefill the dialog. The entered value is handed to
            // SaveAzureDownloadFunctionCode exactly as typed.
            var currentCode = AppConfigHelper.GetAzureDownloadFunctionCode();
            if (!String.IsNullOrEmpty(currentCode))
            {
                dialog.CodeValue = PTGUI.Services.EncryptingService.DecryptString(currentCode);
            }
            var result = dialog.ShowDialog();
            // Saves only when the dialog returns true. Cancel or close leaves the stored code as
            // it was.
            if (result.HasValue && result.Value)
            {
                AppConfigHelper.SaveAzureDownloadFunctionCode(dialog.CodeValue);
            }
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // buildVersionString fills the {2} slot next to the major and minor GUI version.
            string message = string.Format("Programming Tool {0}.{1} {2}\n\nOnboard FW version: {3}.{4}\n\n" +
                "Copyright ©2015 CALVORO. All Rights Reserved. This program is free software and is provided ‘As is’. " +
                "It comes without any warranty. Permission to use this software for the intended purposes, without fee and without a signed licensing agreement, is hereby granted.\n\nIN NO EVENT SHALL CALVORO BE LIABLE TO ANY PARTY FOR ANY DAMAGES, CAUSED BY THE USE OF THIS SOFTWARE.\n\nCALVORO SPECIFICALLY DISCLAIMS " + 
                "ANY WARRANTIES AND HAS NO OBLIGATION TO PROVIDE MAINTENANCE, SUPPORT, UPDATES, ENHANCEMENTS, OR MODIFICATIONS.",
                GuiVersionMajor, GuiVersionMinor, buildVersionString, CoreLogic.FwVersionMajor, CoreLogic.FwVersionMinor);
            MessageBox.Show(message, "About PT", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ErrorCodesMenuItem_Click(object sender, RoutedEventArgs e)
        {            
            errorCodesHelp.ShowDlg();
        }

        /// <summary>
        /// Same update flow as OnLoad, but it reports when no update exists. After a failed install
        /// it shows nothing.
        /// </summary>
        private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            bool? updateNeeded = await NeedsAnUpdate();
            // null means no newer version. false means the user declined or the dialog failed,
            // which already showed its error; neither shows a message here.
            if(updateNeeded == null)
            {
                MessageBox.Show("You have the latest available version", "Version check result");
                return;
            }
            if (updateNeeded == true)
            {
                bool installSucceeded = await InstallerService.StartDetachedProcess(TimeSpan.FromMinutes(5));
                if (installSucceeded == true)
                {
                    Environment.Exit(0);
                }
            }
        }

        private void DeviceIssuesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            deviceIssuesHelp.ShowDlg();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops the routed event from bubbling to parent menu items.
            e.Handled = true;
        }

        /// <summary>
        /// Called by CoreLogic. Updates the status text and then lets the workspace react to the
        /// lost connection.
        /// </summary>
        public void OnDisconnect(string portName)
        {
            portNameToWorkspaceDict_[portName].Status("Disconnected");
            portNameToWorkspaceDict_[portName].OnDisconnect();
        }

        /// <summary>
        /// Returns null when CheckVersionAsync yields null or empty, and false after the error box
        /// when showing the dialog throws. Otherwise it returns the dialog's result.
        /// </summary>
        private async Task<bool?> NeedsAnUpdate()
        {
            bool? result = null;
            // A non-empty result is passed to VersionWarning. An empty one leaves result as null.
            string installerSasUrl = await InstallerService.CheckVersionAsync();
            if (!string.IsNullOrEmpty(installerSasUrl))
            {
                VersionWarning vw = new VersionWarning(installerSasUrl);
                Window window = new Window
                {
                    Owner = this,
                    Content = vw,
                    Title = "Update available",
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // Closing is forwarded to VersionWarning before the dialog is shown.
                window.Closing += new CancelEventHandler(vw.OnWindowClosing);

                try
                {
                    window.ShowDialog();
                    // The result comes from VersionWarning's own DialogResult, not from the value
                    // ShowDialog returns.
                    result = vw.DialogResult;
                }
                catch (Exception exc)
                {
                    string message = exc.Message;
                    if (exc.InnerException != null)
                    {
                        message = exc.InnerException.Message;
                    }
                    log.Error(message);
                    MessageBox.Show(message, "Error while checking for new version...");
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Closing steps run in this order: save the fast mode choice, dispose the monitor, close
        /// the help dialogs, then disconnect each port.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Saving the fast mode choice here lets it be read back at the next start.
            AppConfigHelper.SaveSetting("IsFastMode", connectionStatusControl.IsFastMode.ToString());

            base.OnClosing(e);
            m_deviceChangedMonitor.Dispose();
            errorCodesHelp.CloseDlg();
            deviceIssuesHelp.CloseDlg();

            foreach (var p in portNameToWorkspaceDict_)
            {
                coreLogic_.DisconnectDevice(p.Key);
                // Each port waits 50 ms between disconnect and OnClosing on the UI thread, so
                // three ports add about 150 ms to closing.
                Thread.Sleep(50);
                p.Value.OnClosing();
            }
        }
    }
}
