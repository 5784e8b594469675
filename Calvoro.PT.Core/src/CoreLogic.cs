/*
 * Manages programming boxes on serial ports. It connects to each box and checks its firmware
 * version, loads package files into per-port settings, writes images and instruction text to a
 * box, and asks the box to erase, program, compare, read or identify the target device. Most
 * public entry points look up a DeviceSession by port name, set a status on that port's workspace,
 * then run the blocking transport work on the thread pool through a paired Async and Impl method.
 * The Async methods turn exceptions into messages for the user and, in most cases, report
 * completion in a finally block. State shared across calls includes one file watcher for every
 * port, the selected and downloaded flags, per-port dictionaries of parsed packages and
 * compatibility levels, and the static baud limit on PTSerialPort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Calvoro.PT.Transport;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Implements IDisposable so that Dispose can stop pinging, close and disconnect every
    /// connected session and release the file watcher. Instances keep per-port state in
    /// dictionaries keyed by port name. The watcher and the input-file flags are single values
    /// shared by all ports.
    /// </summary>
    public class CoreLogic : IDisposable
    {
        /// <summary>
        /// The zero initializers are replaced by the static constructor before any instance exists.
        /// VerifyVersion compares a box's reported major and minor numbers with these two fields,
        /// and the mismatch question in OnDeviceConnected shows them.
        /// </summary>
        public static readonly int FwVersionMajor = 0;
        public static readonly int FwVersionMinor = 0;
        /// <summary>
        /// These three properties read the entry assembly's version on every access, so they
        /// describe the running application rather than this library.
        /// </summary>
        public static int GuiVersionMajor { get { return Assembly.GetEntryAssembly().GetName().Version.Major; } }
        public static int GuiVersionMinor { get { return Assembly.GetEntryAssembly().GetName().Version.Minor; } }
        public static int GuiVersionRevision { get { return Assembly.GetEntryAssembly().GetName().Version.Revision; } }

        /// <summary>
        /// Logs on the thread pool go through this static logger as well, because most Impl methods
        /// run inside Task.Run.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owns the DeviceSession objects. Each public entry point resolves its port name through
        /// GetSession here, and a null result is reported to the user as an unexpected error.
        /// </summary>
        private SessionManager sessionMgr_ = new SessionManager();
        /// <summary>
        /// Used to enable or disable the connection button and to announce that a port has
        /// connected or disconnected.
        /// </summary>
        private IConnectionStatusUpdate uiCallback_;
        /// <summary>
        /// Supplies the per-port workspace, user interaction, progress and settings interfaces.
        /// Almost every status message and error reaches the user through it.
        /// </summary>
        private IWorkspaceManager workspaceMgr_;
        /// <summary>
        /// Only one watcher exists at a time, for all ports. Selecting a local package on any port
        /// disposes the previous watcher, so only the most recently selected file is monitored.
        /// </summary>
        private FileSystemWatcher fileWatcher;
        /// <summary>
        /// Holds, for each port, the package parsed when it was last selected. DownloadLixFileImpl
        /// reuses the stored instance only when its LixFileName equals the path being downloaded.
        /// </summary>
        private Dictionary<string, LixFile> m_selectedLixFileDict = new Dictionary<string, LixFile>();
        /// <summary>
        /// Filled by GetVersion for each port. A port that has no entry reads as 0 through
        /// GetValueOrDefault, so a package whose first target sets Ib30Comp above 0 is refused on
        /// that port.
        /// </summary>
        private Dictionary<string, uint> m_ibCompatibilityDict = new Dictionary<string, uint>();
        /// <summary>
        /// Records the mode passed with the last device-change notification. The connect and
        /// reprogram paths take the mode as a parameter.
        /// </summary>
        private bool fastCommunication_ = false;
        /// <summary>
        /// Set by OnInputFileSelected. ProgramDeviceAsync reads this flag, together with the
        /// downloaded flag, to decide whether to warn before programming.
        /// </summary>
        private bool isInputFileSelected = false;
        /// <summary>
        /// Cleared when an input file is selected, and set only after a firmware or package
        /// download completes with a true result. These flags are not kept per port.
        /// </summary>
        private bool isInputFileDownloaded = false;

        /// <summary>
        /// ToList builds a new list on each access, so callers get a snapshot and cannot change the
        /// session manager's own collection.
        /// </summary>
        public List<string> Ports => sessionMgr_.Ports.ToList();
        public List<string> ConnectedPorts => sessionMgr_.ConnectedPorts.ToList();

        /// <summary>
        /// Set by DisconnectDevice and cleared by ConnectDevice. Only AutomaticConnectDevice reads
        /// it.
        /// </summary>
        private bool isDisconnectedByUserRequest = false;

        /// <summary>
        /// The expected firmware version is read once, when the type is first used, and every box
        /// is compared against it.
        /// </summary>
        static CoreLogic()
        {
            Utils.ReadFirmwareVersion(out int major, out int minor);
            FwVersionMajor = major;
            FwVersionMinor = minor;
        }

        /// <summary>
        /// The constructor only stores the two interfaces. No port is opened and no device is
        /// contacted until a connect or detection call arrives.
        /// </summary>
        public CoreLogic(IConnectionStatusUpdate uiCallback, IWorkspaceManager workspaceMgr)
        {
            uiCallback_ = uiCallback;
            workspaceMgr_ = workspaceMgr;
        }

        /// <summary>
        /// Logs the change, records the communication mode, runs device detection on the thread
        /// pool, and then passes the detected count to the caller's callback once detection
        /// completes.
        /// </summary>
        public async Task OnUSBDeviceChanged(bool isConnected, uint numDevices, bool inFastMode, Action<uint> onDevicesDetected)
        {
            log.Info("=====================================================");
            var deviceChange = isConnected ? "connected" : "removed";
            log.Info("Device " + deviceChange + "; Currently " + numDevices + " devices are connected");
            log.Info("=====================================================");

            fastCommunication_ = inFastMode;

            // Passed to DetectDevices as its close handler. When called with a port name, it calls
            // OnClosing on that port's workspace.
            var uiCallBack = new Action<string>((String portName) =>
            {
                workspaceMgr_.GetWorkspace(portName).OnClosing();
            });

            // The count handed to onDevicesDetected is the value DetectDevices returns, not the
            // numDevices value passed in.
            var realDevicesCount = await DetectDevicesAsync(isConnected, numDevices, uiCallBack);

            onDevicesDetected(realDevicesCount);

        }
        public async Task<uint> DetectDevicesAsync(bool isConnected, uint numDevices, Action<String> closeEventHandler)
        {
            // DetectDevices is synchronous, so it is wrapped in Task.Run to keep the caller's
            // thread free while ports are scanned.
            return await Task.Run(() => sessionMgr_.DetectDevices(isConnected, numDevices, closeEventHandler));
        }

        /// <summary>
        /// Sends nothing to the box. It only lowers the local baud limit, whereas
        /// SetFastCommunication also sends a command to the box.
        /// </summary>
        private void SetSlowCommunication()
        {
            // The baud limit is static, so changing it affects every port.
            PTSerialPort.MaxBaudRate = 38400;
        }

        private void SetFastCommunication(DeviceSession session)
        {
            // The fast-mode command goes through this session's IB30 command set. If it throws,
            // the baud limit is not raised.
            var ib30 = session.Transport.GetIB30Commands();
            ib30.SetFastCommunication();
            // The box is switched to fast mode first, and only then is the local baud limit raised
            // to match.
            PTSerialPort.MaxBaudRate = 937500;
        }

        /// <summary>
        /// Automatic connecting should be disabled by user request 
        /// To cancel this mode on/off button is using
        /// Click on on/off button should set isDisconnectedByUserRequest = false
        /// and start connecting procedure
        /// </summary>
        public void AutomaticConnectDevice(string portName, bool inFastMode)
        {
            // Automatic connection is skipped after the user has disconnected by hand. Only
            // ConnectDevice clears that flag.
            if (isDisconnectedByUserRequest == false)
            {
                // The Task from ConnectDevice is not awaited, so this method returns as soon as
                // connecting reaches its first await.
                ConnectDevice(portName, inFastMode);
            }
        }

        /// <summary>
        /// In case of manual connecting click we should set flag 
        /// to mark that we need autoreconnect device after
        /// </summary>
        public async Task ConnectDevice(string portName, bool inFastMode)
        { 
            // A manual connect re-enables automatic reconnection.
            isDisconnectedByUserRequest = false;

            // GetSession can return null for a port that the manager does not know. That case is
            // handled before any status or button change.
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                // The session is null in this branch, so the error always goes to the interface
                // for the empty port name.
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            workspaceMgr_.GetWorkspace(session.PortName).Status("Establishing connection with PB on port:" + portName);

            // The button is disabled before the port is opened. OnDeviceConnected enables it
            // again. If ConnectPort throws, OnDeviceConnected is never reached.
            uiCallback_.ForceIsConnectionButtonEnabled(false);

            await ConnectPortAsync(session, inFastMode);
        }

        public async Task ConnectPortAsync(DeviceSession session, bool inFastMode)
        {
            // ConnectPort is blocking and runs on the thread pool. An exception from it leaves
            // this method before OnDeviceConnected runs.
            await Task.Run(() => session.ConnectPort());

            await OnDeviceConnected(session, inFastMode);
        }

        private async Task OnDeviceConnected(DeviceSession session, bool inFastMode)
        {
            var portName = session.PortName;
            // Stays false unless the user agrees to reprogram, either after a version mismatch or
            // after an error in the first block.
            var reprogramm = false;
            try
            {
                // The version is read at the compatible speed first. The speed is raised only
                // later, in SessionEstablishConnectionToDevice.
                session.SetCompatibleSpeed();

                // Returns false on a version mismatch but throws when the version cannot be read,
                // including the wrong-target case. A throw skips to the catch below, which asks
                // whether to reprogram.
                var verificationPassed = GetAndVerifyVersion(session, out uint major, out uint minor);

                // The connection is set up even when the versions differ, so that the user can
                // choose to carry on with the firmware that is there.
                SessionEstablishConnectionToDevice(session, portName, major, minor, inFastMode);

                // The button is enabled here, before the mismatch question, so it is already
                // enabled while the user decides.
                uiCallback_.ForceIsConnectionButtonEnabled(true);
                if (verificationPassed == false)
                {
                    reprogramm =
                        await workspaceMgr_.GetUserInteractionInterface(portName)
                            .Ask($"The current version of PB firmware is {major}.{minor}, while the expected version is {FwVersionMajor}.{FwVersionMinor}.\n Would you like to reprogram PB?", "OnDeviceConnected");
                }

                // If the user declines reprogramming, the workspace is opened on the current
                // firmware and the reprogram and reconnect steps below are skipped.
                if (reprogramm == false)
                {
                    await workspaceMgr_.ConnectionEstablished(portName);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the first block lands here, including failures in
                // SessionEstablishConnectionToDevice or ConnectionEstablished. All of them lead to
                // the same reprogram question.
                log.Error(ex.Message);
                reprogramm = await
                    workspaceMgr_.GetUserInteractionInterface(portName)
                        .Ask(
                            $"An error occurred while attempting to get the version of PB firmware:\n{ex.Message}\nThe firmware of PB device might be incompatiple with the Programming Tool.\n\nReprogram PB device?", "OnDeviceConnected");
            }

            try
            {
                // When the user declined after an error, this block does nothing. The finally
                // still closes the progress display, and the version is read again below.
                if (reprogramm)
                {
                    // Data flow is stopped before the firmware upgrade so that ping traffic does
                    // not interleave with the programming protocol.
                    session.StopDataFlow();

                    // An empty path makes UpgradeIBDevice use the hex image embedded in this
                    // assembly. It runs on the thread pool because programming blocks.
                    await Task.Run(() => UpgradeIBDevice(session, string.Empty));
                }
            }
            catch (TransportException tex)
            {
                log.Error(tex.Message);
                workspaceMgr_.GetUserInteractionInterface(portName).Error(tex.Message);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(portName).Error("Failed to reprogram PB. Please, contact CALVORO for help.");
            }
            finally
            {
                // Runs after every attempt, including when no reprogramming took place, so the
                // progress display is always closed before the reconnect.
                workspaceMgr_.GetProgressCallbackInterface(portName).OnProgressFinished();
            }

            // After an attempted reprogram, the firmware is queried again and the connection is
            // set up anew. A failure here disconnects the port.
            try
            {
                // No version check is made on this second read. Any major and minor numbers are
                // accepted, and only the target check inside GetVersion can still fail.
                GetVersion(session, out uint major, out uint minor);

                SessionEstablishConnectionToDevice(session, portName, major, minor, inFastMode);

                await workspaceMgr_.ConnectionEstablished(portName);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                // A failed reconnect disconnects the port without showing a message. The cause is
                // only logged.
                session.DisconnectPort();
            }

            // Reached after the reprogram path, whether the reconnect succeeded or failed.
            uiCallback_.ForceIsConnectionButtonEnabled(true);
        }

        /// <summary>
        /// Returns true only when both version numbers equal the expected ones. A read failure is
        /// logged and rethrown, not turned into false.
        /// </summary>
        private bool GetAndVerifyVersion(DeviceSession session, out uint major, out uint minor)
        {
            var verificationPassed = false;

            // C# requires out parameters to be assigned. Zero is their value until GetVersion
            // fills them.
            major = 0;
            minor = 0;

            try
            {
                GetVersion(session, out major, out minor);

                verificationPassed = VerifyVersion(major, minor);
            }
            catch (Exception ex)
            {
                log.Error("Failed to get IB software version: " + ex.Message);
                // "throw ex" resets the stack trace, so the log and callers see this method as the
                // origin of the error.
                throw ex;
            }

            return verificationPassed;
        }

        /// <summary>
        /// Shared by the first connection, the reconnect after reprogramming in OnDeviceConnected,
        /// and ReprogramDevice. The version shown in the UI is built as v plus major.minor, so 1
        /// and 4 give "v1.4".
        /// </summary>
        private void SessionEstablishConnectionToDevice(DeviceSession session, string portName, uint major, uint minor, bool inFastMode)
        {
            if (inFastMode)
            {
                // In fast mode, the box is told to switch before the local limit is raised. In
                // slow mode, only the local limit is lowered.
                SetFastCommunication(session);
            }
            else
            {
                SetSlowCommunication();
            }

            session.SetMaxSpeed();
            // The maximum speed is applied after the baud limit is chosen, and pinging starts only
            // once the final speed is set.
            session.StartPing();
            uiCallback_.OnDeviceConnected(portName, $"v{major}.{minor}");
            workspaceMgr_.GetWorkspace(session.PortName).Status("Connected to PB");
        }

        private bool VerifyVersion(uint major, uint minor)
        {
            // Exact equality on both numbers, so newer firmware fails as well as older. For
            // example, with 2.3 expected, a box reporting 2.4 or 1.9 returns false.
            return (major == FwVersionMajor && minor == FwVersionMinor);
        }

        private void GetVersion(DeviceSession session, out uint major, out uint minor)
        {
            // The IB30 command set is fetched from the session's transport for each call, not
            // cached on this class.
            var ib30 = session.Transport.GetIB30Commands();

            log.Info("Verifying IB software version");

            uint target = 0, lix_version_major = 0, lix_version_minor = 0, ib_version_major = 0, ib_version_minor = 0;
            // Called with false here. UpgradeIBDevice passes true before writing firmware, when
            // the box is in programming mode.
            session.StartPortCommunication(false);
            // Of the values returned, only compatibility, target, major and minor are used. The
            // box's own version fields and the package-version fields are discarded.
            ib30.GetVersion(out var ib_compatibility, out target, out major, out minor, out ib_version_major, out ib_version_minor, out lix_version_major, out lix_version_minor);
            // Each port keeps the compatibility level of its own box.
            m_ibCompatibilityDict[session.PortName] = ib_compatibility;
            // A target value other than 100 is rejected as firmware of the wrong kind, even when
            // the version numbers match.
            if (target != 100)
            {
                // The compatibility level has already been stored for this port when this is
                // thrown, so a later download still checks against it.
                throw new Exception($"The current firmware in PB device (version {major}.{minor}) has wrong 'id' attribute");
            }
        }

        public async Task DisconnectDevice(string portName)
        {
            // The flag is set first, so automatic reconnection is suppressed even when the session
            // lookup below fails.
            isDisconnectedByUserRequest = true;

            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            // Awaited, unlike most other entry points, so the caller resumes only after the
            // disconnect work has finished on the thread pool.
            await DisconnectDeviceAsync(session);
        }

        public async Task DisconnectDeviceAsync(DeviceSession session)
        {
            await Task.Run(() => DisconnectDeviceImpl(session));
        }

        /// <summary>
        /// Runs on the thread pool. Failures are logged only. If DisconnectPort throws, neither the
        /// UI callback nor the workspace is told about the disconnect.
        /// </summary>
        public void DisconnectDeviceImpl(DeviceSession session)
        {
            try
            {
                var portName = session.PortName;

                // The first check always holds, because portName was just read from the same
                // property, so the port is always disconnected here.
                if (session.PortName == portName || session.PortName == null)
                {
                    session.DisconnectPort();
                    uiCallback_.OnDeviceDisconnected(portName);
                }

                // The workspace is notified after the UI callback, and this happens outside the
                // port-name check.
                workspaceMgr_.OnDisconnect(portName);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        public void OnHexFileSelected(string portName, string fileName)
        {
            // EndsWith(string) is case-sensitive, so a name ending in ".HEX" leaves the current
            // package settings untouched. Any other extension does nothing at all.
            if (fileName.EndsWith(".hex") || fileName.EndsWith(".mot"))
            {
                workspaceMgr_.GetLixSettingsInterface(portName).ResetSettings();
                // Passing null tells the workspace that no package is loaded, because a raw image
                // has no package targets.
                workspaceMgr_.GetWorkspace(portName).OnLixHexFileLoaded(null);
            }
        }

        public void OnLixFileSelected(string portName, string lixFileName, bool isFromExpert, bool isFromCloud)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            log.Info($"Monitoring of file {lixFileName} started. Port {portName}.");

            // Cloud files are loaded once and not monitored. A watcher from an earlier local
            // selection stays in place in that case.
            if (isFromCloud == false)
            {
                // A new watcher replaces the current one, which is disposed first.
                DisposeFileWatcher();
                fileWatcher = new FileSystemWatcher();

                // The directory and file-name filter together limit the events to this single
                // file.
                fileWatcher.Path = Path.GetDirectoryName(lixFileName);
                fileWatcher.Filter = Path.GetFileName(lixFileName);
                fileWatcher.EnableRaisingEvents = true;

                // Changed, Renamed and Created all reload the package silently. Errors during a
                // silent reload are only logged, and the file selection is kept.
                fileWatcher.Changed += async (object sender, FileSystemEventArgs info) =>
                {
                    log.Info($"File {info.FullPath} was changed directly.");
                    // The session and flags are captured when the file is selected. Each event
                    // starts its own reload, so several events close together start several
                    // overlapping reloads.
                    StartOpenLixFile(session, lixFileName, true, isFromExpert);
                };

                fileWatcher.Deleted += delegate (object s, FileSystemEventArgs info)
                {
                    // A deletion is only logged. The last loaded package stays in the settings,
                    // and a later Created event for the same name reloads it.
                    log.Info($"File {lixFileName} removed. It could be archive update, svn update or replacement of the file.");
                };

                fileWatcher.Renamed += async delegate (object sender, RenamedEventArgs info)
                {
                    log.Info($"File {lixFileName} updated by archive modification or other external action.");
                    StartOpenLixFile(session, lixFileName, true, isFromExpert);
                };

                fileWatcher.Created += async delegate (object s, FileSystemEventArgs info)
                {
                    log.Info($"File {lixFileName} updated by SVN operation or other external action.");
                    StartOpenLixFile(session, lixFileName, true, isFromExpert);
                };
            }


            // The first load is not silent, so errors reach the user and the watcher is disposed.
            StartOpenLixFile(session, lixFileName, false, isFromExpert);
        }

        /// <summary>
        /// Runs on the thread pool. It parses the package, stores it for the port, rebuilds the
        /// settings with a standard and an expert entry for each target, and then hands the package
        /// to the workspace.
        /// </summary>
        private void OnLixFileSelectedImpl(DeviceSession session, string lixFileName, bool isFromExpert)
        {
            // Parsing is checked against the GUI version supplied by the workspace manager.
            // Exceptions from parsing reach RunOnLixFileSelectedAsync, which picks the message to
            // show.
            var lixFile = new LixFile(lixFileName, workspaceMgr_.GuiVersionMajor, workspaceMgr_.GuiVersionMinor);
            // The package is stored before the settings are built, so if a later step throws, this
            // port's dictionary entry already holds the new package.
            m_selectedLixFileDict[session.PortName] = lixFile;

            ILixSettings settings = workspaceMgr_.GetLixSettingsInterface(session.PortName);
            IWorkspace ws = workspaceMgr_.GetWorkspace(session.PortName);

            // Clears the previous targets so that reloading the same package does not add
            // duplicate entries.
            settings.ResetSettings();

            foreach (var entry in lixFile.Targets)
            {
                // Two separate entries are filled the same way, so later changes to the expert
                // entry leave the standard entry as it is.
                var targetEntry = new LixSettingsEntry();
                var targetExpertEntry = new LixSettingsEntry();
                var imageName = string.Empty;
                // The image file name is passed on only for type "J". Other types get an empty
                // name.
                if (entry.DeviceType == "J")
                {
                    imageName = entry.ImageFileName;
                }

                targetEntry.UpdateLixFileInfo(entry.DeviceType, entry.FileDescription, entry.DevDescription, entry.BootloaderFileName, imageName, entry.HwId, entry.HwDataVersion);
                targetExpertEntry.UpdateLixFileInfo(entry.DeviceType, entry.FileDescription, entry.DevDescription, entry.BootloaderFileName, imageName, entry.HwId, entry.HwDataVersion);

                // External flash information is attached for "M" only when it lists external
                // files. For "H" and "Q" it is always attached, and for other types only when
                // there is a bootloader.
                if ((entry.DeviceType == "M" && entry.ExternalflashFileList.Any()) || entry.DeviceType == "H" || entry.DeviceType == "Q" || (entry.DeviceType != "M" && entry.BootloaderFileName != null))
                {
                    // For example, an M target that has a bootloader but no external files skips
                    // this. Any other type except H and Q that has a bootloader name gets it, even
                    // with an empty external list.
                    targetEntry.UpdateExternalFileInfo(entry.ExternalflashFileList);
                    targetExpertEntry.UpdateExternalFileInfo(entry.ExternalflashFileList);
                }

                // Type "C" targets never use preservation. Their configuration data is enabled
                // only in the expert entry, and only when the package supplies some.
                if (entry.DeviceType == "C")
                {
                    targetEntry.PreservationEnabled(false);
                    targetEntry.ConfigDataEnabled = false;

                    targetExpertEntry.PreservationEnabled(false);
                    var confData = entry.GetConfData();
                    if (confData == null)
                    {
                        targetExpertEntry.ConfigDataEnabled = false;
                    }
                    else
                    {
                        targetExpertEntry.ConfigDataEnabled = true;

                        // The configuration values are set on the standard entry too, even though
                        // its ConfigDataEnabled stays false.
                        targetEntry.SetConfValues(confData);
                        targetExpertEntry.SetConfValues(confData);
                    }
                }
                else
                {
                    targetEntry.PreservationEnabled(true);
                    targetExpertEntry.PreservationEnabled(true);
                    targetEntry.ConfigDataEnabled = false;
                    targetExpertEntry.ConfigDataEnabled = false;

                    // Each instruction is a key and value pair copied as it is into both entries.
                    // DownloadLixFileImpl later reads these pairs as hex address and length.
                    foreach (var preserv in entry.PreservationInstructions)
                    {
                        targetEntry.AddPreservationBlock(preserv.Key, preserv.Value);
                        targetExpertEntry.AddPreservationBlock(preserv.Key, preserv.Value);
                    }
                }

                if (entry.ContainsOverwriteInclRecords())
                {
                    // GetInclOverwriteRecords is called once for each entry, so each entry
                    // receives the result of its own call.
                    targetEntry.SetOverwriteRecords(entry.GetInclOverwriteRecords());
                    targetExpertEntry.SetOverwriteRecords(entry.GetInclOverwriteRecords());
                }

                settings.AddTarget(targetEntry);
                // The expert entry goes to the list that DownloadLixFileImpl uses when the
                // download comes from the expert tab.
                settings.AddTarget(targetExpertEntry, isExpert: true);
                // The cloud list gets the standard entry, not the expert one.
                settings.AddTargetCloud(targetEntry);
            }

            // Called only after every target has been added, from the thread-pool thread that runs
            // this method.
            ws.OnLixHexFileLoaded(lixFile);
        }

        /// <summary>
        /// Marks the port Idle and reports a load without error to the workspace manager.
        /// RunOnLixFileSelectedAsync calls it after a successful load and after a failed silent
        /// reload.
        /// </summary>
        private void OnLixFileSelectedFinished(DeviceSession session, bool silent, bool isFromExpert)
        {
            workspaceMgr_.GetWorkspace(session.PortName).Status("Idle");
            workspaceMgr_.LixFileLoaded(isError: false);
        }

        private void StartOpenLixFile(DeviceSession session, string lixFileName, bool silent, bool isFromExpert)
        {
            // The status is set on the caller's thread before the load starts. The load's Task is
            // not awaited, so this returns at once.
            var ws = workspaceMgr_.GetWorkspace(session.PortName);

            ws.Status("Opening .lix file");
            RunOnLixFileSelectedAsync(session, lixFileName, isFromExpert, silent);
        }


        /// <summary>
        /// The only exception path that is shown to the user is a failed non-silent load. A failed
        /// silent reload is logged and then goes on to the finishing step.
        /// </summary>
        public async Task RunOnLixFileSelectedAsync(DeviceSession session, string lixFileName, bool isFromExpert, bool silent)
        {
            try
            {
                await Task.Run(() =>
                {
                    OnLixFileSelectedImpl(session, lixFileName, isFromExpert);
                });
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                if (!silent)
                {
                    // On a failed first load, the watcher for this file is disposed, so no further
                    // silent reloads follow.
                    DisposeFileWatcher();

                    // Version, format and CRC errors keep their own messages. Any other exception
                    // gets the message about a corrupted file.
                    workspaceMgr_.GetUserInteractionInterface(session.PortName).Error((ex is LixFileVersionException || ex is FormatException || ex is IncorrectCrcException) ? ex.Message : "Failed to open .lix file. Please, make sure the file is not corrupted");
                    workspaceMgr_.GetLixSettingsInterface(session.PortName).ResetSettings();
                    workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to load .lix file");
                    workspaceMgr_.GetWorkspace(session.PortName).ClearFileSelection();
                    workspaceMgr_.LixFileLoaded(isError: true);
                    return;
                }
            }
            // Finishing sets the status to Idle and reports success, also after a failed silent
            // reload, which keeps the package loaded before.
            OnLixFileSelectedFinished(session, silent, isFromExpert);
        }

        /// <summary>
        /// Pause and resume are not counted. For example, DownloadLixFileImpl pauses,
        /// DownloadLixFileAsync resumes in its finally, and the OnWorkspaceStarted call there then
        /// pauses and resumes again.
        /// </summary>
        private void SuspendFileWatcher()
        {
            if (fileWatcher != null)
            {
                log.Info($"Pausing monitoring of file: {fileWatcher.Path}\\{fileWatcher.Filter}.");
                fileWatcher.EnableRaisingEvents = false;
            }
        }

        private void ResumeFileWatcher()
        {
            // Has no effect once the watcher has been disposed, because the field is null then.
            if (fileWatcher != null)
            {
                log.Info($"Resuming monitoring of file: {fileWatcher.Path}\\{fileWatcher.Filter}.");
                fileWatcher.EnableRaisingEvents = true;
            }
        }

        private void DisposeFileWatcher()
        {
            if (fileWatcher != null)
            {
                log.Info($"Stop monitoring file: {fileWatcher.Path}\\{fileWatcher.Filter}.");

                // The field is set to null after disposal, so later pause, resume and dispose
                // calls skip the watcher until a new file is selected.
                fileWatcher.Dispose();
                fileWatcher = null;
            }
        }

        /// <summary>
        /// Starts reading the committed image from the box without awaiting it. The read's
        /// completion is reported to the workspace manager through CheckFinished.
        /// </summary>
        public void OnWorkspaceStarted(string portName)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            RunOnWorkspaceStartedAsync(session);
        }

        /// <summary>
        /// A TransportException reports the failure without a user message. Any other exception
        /// warns the user that the committed image could not be read.
        /// </summary>
        public async Task RunOnWorkspaceStartedAsync(DeviceSession session)
        {
            try
            {
                await Task.Run(() =>
                {
                    OnWorkspaceStartedImpl(session);
                });
            }
            catch (TransportException ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.CheckFinished(isError: true);
                return;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName)
                    .Warn("Failed to read existing committed image from PB. Please, write the image to PB\n before programming the target device");

                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to load PB image information");
                workspaceMgr_.CheckFinished(isError: true);
                return;
            }
            finally
            {
                // The finally runs before either early return, so the watcher is resumed on every
                // path out of this method.
                ResumeFileWatcher();
            }
            // Reached only when no exception was thrown. The two catch blocks report completion
            // with the error flag set instead.
            OnWorkspaceStartedFinshed(session);
        }

        /// <summary>
        /// Does the same work as RunOnWorkspaceStartedAsync, but on the caller's thread with no
        /// Task.Run, and it has no null-session branch.
        /// </summary>
        public void OnWorkspaceStartedConsole(string portName)
        {
            var session = sessionMgr_.GetSession(portName);

            try
            {
                OnWorkspaceStartedImpl(session);
            }
            catch (TransportException ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.CheckFinished(isError: true);
                return;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(portName)
                    .Warn("Failed to read existing committed image from PB. Please, write the image to PB\n before programming the target device");

                workspaceMgr_.GetWorkspace(portName).Status("Failed to load PB image information");
                workspaceMgr_.CheckFinished(isError: true);
                return;
            }
            finally
            {
                ResumeFileWatcher();
            }
            OnWorkspaceStartedFinshed(session);
        }

        private void OnWorkspaceStartedImpl(DeviceSession session)
        {
            log.Info("OnWorkspaceStarted");
            // The file watcher is paused while the box is read. The callers resume it in their
            // finally blocks.
            SuspendFileWatcher();

            var workspace = workspaceMgr_.GetWorkspace(session.PortName);
            uint commitedPages;
            // Returns false with zero pages when the box reports error code 137. Any other
            // transport failure is rethrown to the caller's catch blocks.
            var commitPresented = CheckCommit(session, out commitedPages);

            // The workspace learns whether a commit exists before the instructions are uploaded,
            // so it is told even when the upload later fails.
            workspace.OnCheckCommit(commitPresented);

            if (commitPresented)
            {
                // The committed instructions are read back and parsed so the workspace can show
                // what the box currently holds.
                var commitedImage = UploadInstr(session, commitedPages);

                // The parser receives the XML string built by UploadInstr. A parse failure goes to
                // the general catch of the caller and shows the warning.
                FeLixInstrParser commitedImageInfo = new FeLixInstrParser(commitedImage);
                workspace.OnCommittedImageInfoAvaliable(commitedImageInfo);
            }
        }

        private void OnWorkspaceStartedFinshed(DeviceSession session)
        {
            // False here means no error, to match the isError argument used on the failure paths.
            workspaceMgr_.CheckFinished(false);
        }

        public void DownloadLixFile(string portName, string fileName, bool isFromExpert)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            workspaceMgr_.GetWorkspace(session.PortName).Status("Writing image to PB");

            // Not awaited. The download's errors are handled inside DownloadLixFileAsync, so none
            // of them reach this caller.
            DownloadLixFileAsync(session, fileName, isFromExpert);
        }

        public async Task DownloadLixFileAsync(DeviceSession session, string fileName, bool isFromExpert)
        {
            // Stays false unless the Impl returns true. A false return, such as an invalid
            // preservation field whose message is already shown, skips every catch and is reported
            // as a failure in the finally.
            var result = false;

            try
            {
                await Task.Run(() => result = DownloadLixFileImpl(session, fileName, isFromExpert));
            }
            catch (FileNotFoundException ex)
            {
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("File \"" + ex.FileName + "\" does not exist");
            }
            catch (LixFileVersionException ex)
            {
                workspaceMgr_.GetWorkspace(session.PortName).Status("Compatibility check failed");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (TransportException ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to write image to PB");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (ArgumentException ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to write image to PB");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to write image to PB");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Error occurred while trying to download .lix file. Please, contact CALVORO for help.");
            }
            finally
            {
                // The argument is an error flag, so a successful download passes false.
                workspaceMgr_.OnOperationFinished(!result);
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                workspaceMgr_.GetWorkspace(session.PortName).OnImageDownloadFinished();
                ResumeFileWatcher();

                // Box information is read again after every download attempt, whether it succeeded
                // or failed.
                OnWorkspaceStarted(session.PortName);
            }

            // The Idle status and the downloaded flag are set after the refresh from the finally
            // has been started, and only on success.
            if (result)
            {
                workspaceMgr_.GetWorkspace(session.PortName).Status("Idle");
                isInputFileDownloaded = true;
            }
        }

        /// <summary>
        /// Returns false only for empty preservation fields. Every other failure throws. If the
        /// package has no targets, nothing is erased or written and true is returned.
        /// </summary>
        private bool DownloadLixFileImpl(DeviceSession session, string fileName, bool isFromExpert)
        {
            var isErased = false;
            var portName = session.PortName;

            // The file check comes first, so a missing file throws before the watcher is paused or
            // the box is contacted.
            if (File.Exists(fileName) == false)
            {
                throw new FileNotFoundException("File not found", fileName);
            }

            SuspendFileWatcher();

            var felixCmds = session.Transport.GetFelixCommands();

            var progressCallback = workspaceMgr_.GetProgressCallbackInterface(portName);

            // The file is parsed from disk before the cache check, so it is read even when the
            // cached instance then replaces it.
            var lixFile = new LixFile(fileName, workspaceMgr_.GuiVersionMajor, workspaceMgr_.GuiVersionMinor);
            // The package that was parsed when the file was selected is reused only when the same
            // path is stored for this port. Otherwise the package is read again from disk, so the
            // new instance is the one that gets downloaded.
            if (m_selectedLixFileDict.ContainsKey(session.PortName) && m_selectedLixFileDict[session.PortName].LixFileName == fileName)
            {
                lixFile = m_selectedLixFileDict[session.PortName];
            }
            else
            {
                log.Info($"Lix file reloaded. PortName: {session.PortName}, New File: {fileName}");
            }

            // The expert tab downloads the expert entries. Any other caller uses the standard
            // entries built from the same package.
            var targetEntries = isFromExpert ? workspaceMgr_.GetLixSettingsInterface(portName).ExpertTargetEntries : workspaceMgr_.GetLixSettingsInterface(portName).TargetEntries;
            var lixEntry = lixFile.Targets.FirstOrDefault();
            // Only the first target's Ib30Comp is checked against the compatibility level this
            // port's box reported in its last GetVersion. A package whose value is higher than the
            // box's level is refused before anything is erased. A missing value skips the check.
            if (lixEntry?.Ib30Comp is uint ibCompatibility && ibCompatibility > m_ibCompatibilityDict.GetValueOrDefault(portName))
            {
                throw new LixFileVersionException(lixEntry.Ib30Comp.Value, m_ibCompatibilityDict.GetValueOrDefault(portName));
            }
            // Every settings entry is checked for overlaps before the box is erased, including
            // entries whose type has no target in this package.
            foreach (var setEntry in targetEntries)
            {
                var preservationAreas = setEntry.GetPreservationBlocks().ToList();
                if (preservationAreas != null)
                {
                    ValidatePreservationBlocks(preservationAreas);
                }
            }

            foreach (var entry in lixFile.Targets)
            {
                // Each package target is matched to a settings entry by device type. If no entry
                // has that type, the next line fails with a null reference.
                var targetEntry = targetEntries.FirstOrDefault(t => t.TargetName == entry.DeviceType);

                // Descriptions the user edited in the settings overwrite the ones parsed from the
                // package before the instructions are built.
                entry.FileDescription = targetEntry.FileInfo;
                entry.DevDescription = targetEntry.DeviceInfo;

                var preservationAreas = targetEntry.GetPreservationBlocks().ToList();
                // This check rejects entries where the address or the length is null or empty.
                if (preservationAreas.Where(preservArea => string.IsNullOrEmpty(preservArea.Key) || string.IsNullOrEmpty(preservArea.Value)).Count() > 0)
                {
                    // Returning false leaves the box untouched only when this is the first target.
                    // For a later target, the erase and the earlier targets' writes have already
                    // happened.
                    workspaceMgr_.GetUserInteractionInterface(portName).Error("Please, set valid hex numbers for address and length of preservation areas");
                    return false;
                }
                if (preservationAreas != null)
                {
                    entry.SetPreservationAreas(preservationAreas);
                }
                // The configuration data comes from the settings entry, whether or not that entry
                // has configuration data enabled.
                entry.SetConfData(targetEntry.GetConfData());

                BinaryDataContainer bootloaderData;
                BinaryDataContainer extflashData;
                // Fills the bootloader and external flash containers, or leaves them null. Those
                // that stay null are neither counted nor sent by DownloadFelixFile.
                GetExtendedFlashData(entry, targetEntry, portName, progressCallback, out bootloaderData, out extflashData);

                // The box is erased only once, before the first target is written. Later targets
                // are added on top of that one erase.
                if (!isErased)
                {
                    progressCallback.StartProgress("Erasing");
                    felixCmds.Erase();
                    isErased = true;
                    progressCallback.OnProgress(100);
                    progressCallback.OnProgressFinished();
                }

                // Each target writes its own instruction text and data. The last target is found
                // by reference comparison with the package's final target.
                DownloadFelixFile(felixCmds,
                    entry.FelixInstructions(bootloaderData, extflashData),
                    entry.BinaryDataStorage,
                    bootloaderData,
                    extflashData,
                    progressCallback,
                    entry == lixFile.Targets.Last());
            }

            return true;
        }

        private static void ValidatePreservationBlocks(List<KeyValuePair<string, string>> preservationAreas)
        {
            // With zero or one block, no values are parsed, so malformed hex in a single entry is
            // not caught here. When there are two or more blocks, a null or non-hex key or value
            // makes ulong.Parse throw.
            if (preservationAreas != null && preservationAreas.Count > 1)
            {
                // AllowHexSpecifier takes hex digits without a "0x" prefix, so "1000" parses as
                // 4096 while "0x1000" throws a FormatException.
                preservationAreas.Select(kvp => new KeyValuePair<ulong, ulong>(ulong.Parse(kvp.Key, System.Globalization.NumberStyles.AllowHexSpecifier), ulong.Parse(kvp.Value, System.Globalization.NumberStyles.AllowHexSpecifier)))
                .OrderBy(t => t.Key)
                .Aggregate((prev, next) => {
                    // Blocks are sorted by start address, and each is compared only with the block
                    // after it. A block overlaps when its start plus its length goes past the next
                    // block's start. For example, 0x1000 with length 0x200 reaches 0x1200, so a
                    // next block at 0x1100 throws. Blocks that only touch, such as a next block at
                    // 0x1200, are accepted.
                    if (prev.Key + prev.Value > next.Key)
                    {
                        throw new ArgumentException($"Preservation blocks addresses overlap. Area {prev.Key.ToString("X")} with length {prev.Value.ToString("X")} overlaps {next.Key.ToString("X")}");
                    }
                    return next;
                });
            }
        }

        /// <summary>
        /// Decides which bootloader and external flash files to load for one target, loads them
        /// into the out containers, and records their names on the package entry. When nothing is
        /// loaded, both names are cleared.
        /// </summary>
        private void GetExtendedFlashData(LixFileTargetEntry lixEntry, ILixSettingsEntry targetEntry, string portName, IProgressCallback progressCallback, out BinaryDataContainer bootloaderData, out BinaryDataContainer extflashData)
        {
            bool dataLoaded = false;

            var bootloaderFile = targetEntry.BootloaderInfo;
            var externalFlashFile = targetEntry.ExternalFlashInfo;

            bootloaderData = null;
            extflashData = null;

            // For M targets, the bootloader and the external file are loaded independently, and
            // either one alone is enough. Progress moves to 20 after the bootloader, to 80 after
            // the external file, and then to 100.
            if (lixEntry.DeviceType == "M")
            {
                if (string.IsNullOrEmpty(bootloaderFile) == false || string.IsNullOrEmpty(externalFlashFile) == false)
                {
                    try
                    {
                        progressCallback.StartProgress("Loading bootloader/external flash data for M target");
                        if (string.IsNullOrEmpty(bootloaderFile) == false)
                        {
                            bootloaderData = lixEntry.GetBinaryDataFromFile(bootloaderFile);
                            lixEntry.BootloaderFileDescription = bootloaderFile;
                            progressCallback.OnProgress(20);
                            dataLoaded = true;
                        }

                        if (string.IsNullOrEmpty(externalFlashFile) == false)
                        {
                            extflashData = lixEntry.GetBinaryDataFromFile(externalFlashFile);
                            lixEntry.ExternalflashFileName = externalFlashFile;
                            progressCallback.OnProgress(80);
                            dataLoaded = true;
                        }

                        progressCallback.OnProgress(100);
                        progressCallback.OnProgressFinished();
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message);
                        throw;
                    }
                }
            }
            else
            {
                // Other types load data only when an external file is named. For example, a K
                // target with a bootloader but no external file loads nothing, and both names are
                // cleared below.
                if (string.IsNullOrEmpty(bootloaderFile) == false || lixEntry.DeviceType == "H" || lixEntry.DeviceType == "Q" )
                {
                    if (string.IsNullOrEmpty(externalFlashFile) == false)
                    {
                        try
                        {
                            progressCallback.StartProgress("Loading extended flash data");
                            if (string.IsNullOrEmpty(bootloaderFile) == false)
                            {
                                bootloaderData = lixEntry.GetBinaryDataFromFile(bootloaderFile);
                                lixEntry.BootloaderFileDescription = bootloaderFile;
                                progressCallback.OnProgress(20);
                            }
                            extflashData = lixEntry.GetBinaryDataFromFile(externalFlashFile);
                            progressCallback.OnProgress(100);
                            progressCallback.OnProgressFinished();
                            // For H and Q targets without a bootloader, this stores an empty
                            // bootloader name alongside the external file name.
                            lixEntry.BootloaderFileDescription = bootloaderFile;
                            lixEntry.ExternalflashFileName = externalFlashFile;
                            dataLoaded = true;
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex.Message);
                            throw;
                        }
                    }
                }
            }

            // Clearing both names keeps descriptions from an earlier download from being attached
            // to a target that now sends no extra data.
            if (dataLoaded == false)
            {
                lixEntry.BootloaderFileDescription = string.Empty;
                lixEntry.ExternalflashFileName = string.Empty;
            }
        }

        public void DownloadLixFileAndProgram(string portName, string fileName, bool isFromExpertTab)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            // Not awaited. The combined download and programming run in the background, and their
            // outcome is reported through the workspace manager.
            DownloadLixFileAndProgramAsync(session, fileName, isFromExpertTab);
        }

        public async Task DownloadLixFileAndProgramAsync(DeviceSession session, string fileName, bool isFromExpert)
        {
            var errorCode = 0u;
            // Starts as true, so a hardware ID check that the user declines, which makes the Impl
            // return true, is reported to OnOperationFinished as no error.
            var result = true;

            try
            {
                // An out argument writes straight to the captured errorCode variable, so a code
                // set inside the Impl before it rethrows is still visible to the finally block.
                await Task.Run(() => result = DownloadLixFileAndProgramImpl(session, fileName, isFromExpert, out errorCode));
            }
            catch (FileNotFoundException ex)
            {
                result = false;
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("File \"" + ex.FileName + "\" does not exist");
            }
            catch (LixFileVersionException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Compatibility check failed");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to program the target device");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (ArgumentException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to program the target device");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to program the target device");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Error occurred while programming the target device. Please, contact CALVORO for help.");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result, errorCode);
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                workspaceMgr_.GetWorkspace(session.PortName).OnProgrammingFinished();
                ResumeFileWatcher();
            }
            // Reached after every outcome, because all exceptions are caught above, so the box's
            // committed image is read again after each attempt.
            OnWorkspaceStarted(session.PortName);
        }

        private bool DownloadLixFileAndProgramImpl(DeviceSession session, string fileToDownload, bool isFromExpertTab, out uint errorCode)
        {
            errorCode = 0u;
            // This blocks on the async check from a thread-pool thread. The Ask calls inside must
            // not depend on this thread to complete.
            if (HandleHardwareId(session, isExpert: false, operation: "programming").Result)
            {
                workspaceMgr_.GetWorkspace(session.PortName).Status("Downloading the image to Programming Box");
                // A false return means a preservation field was empty and the message has already
                // been shown. Programming is skipped.
                if (!DownloadLixFileImpl(session, fileToDownload, isFromExpertTab))
                {
                    return false;
                }
                workspaceMgr_.GetWorkspace(session.PortName).Status("Programming target device");

                try
                {
                    DoProgramDevice(session);
                }
                catch (TransportError ex)
                {
                    errorCode = ex.ErrorCode;
                    // Errors in this method are written to the console rather than the log before
                    // being rethrown to the Async method's catch blocks.
                    Console.WriteLine(ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
            else
            {
                // Declining the hardware ID check downloads nothing and still returns true.
                workspaceMgr_.GetWorkspace(session.PortName).Status("Programming attempt canceled");
            }
            return true;
        }

        public void DownloadFirmware(string portName, int deviceType, string fileName)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            workspaceMgr_.GetWorkspace(session.PortName).Status("Writing image to PB");

            // Not awaited. DownloadFirmwareAsync handles all outcomes, and its finally refreshes
            // the committed-image view.
            DownloadFirmwareAsync(session, deviceType, fileName);
        }

        /// <summary>
        /// Follows the same pattern as DownloadLixFileAsync, with no separate catch for package
        /// version errors, because raw images carry no package version.
        /// </summary>
        private async Task DownloadFirmwareAsync(DeviceSession session, int deviceType, string fileName)
        {
            var result = false;
            try
            {
                await Task.Run(() => result = DownloadFirmwareImpl(session, deviceType, fileName));
            }
            catch (FileNotFoundException ex)
            {
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("File \"" + ex.FileName + "\" does not exist");
            }
            catch (ArgumentException ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to write image to PB");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
            }
            catch (TransportException ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to write image to PB");
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed while writing image to PB. Please, contact CALVORO for help.");
                workspaceMgr_.GetWorkspace(session.PortName).Status("Failed to write image to PB");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result);
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                workspaceMgr_.GetWorkspace(session.PortName).OnImageDownloadFinished();
                ResumeFileWatcher();

                OnWorkspaceStarted(session.PortName);
            }

            if (result)
            {
                workspaceMgr_.GetWorkspace(session.PortName).Status("Idle");
                isInputFileDownloaded = true;
            }
        }

        private bool DownloadFirmwareImpl(DeviceSession session, int deviceType, string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                throw new FileNotFoundException("File not found", fileName);
            }

            SuspendFileWatcher();

            // Preservation blocks for a raw firmware file come from the felix settings, not from a
            // package.
            var preservationAreas = workspaceMgr_.GetFelixSettingsInterface(session.PortName).PreservationBlocks();
            if (preservationAreas != null)
            {
                ValidatePreservationBlocks(preservationAreas.ToList());
            }
            // Validation runs before this null check. An entry with a null address or length, in a
            // list of two or more, throws from ulong.Parse before this friendlier message can be
            // shown.
            if (preservationAreas?.Where(area => string.IsNullOrEmpty(area.Key) || string.IsNullOrEmpty(area.Value)).Count() > 0)
            {
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Please, specify valid preservation area address and length fields");
                return false;
            }

            var felixCmds = session.Transport.GetFelixCommands();

            // The parser is chosen from the file name. Its output fills a single container that
            // supplies both the flash instructions and the image blocks.
            var parser = ParserFactory.CreateParser(fileName);

            var fileDataStorage = new BinaryDataContainer();
            using (var reader = new StreamReader(fileName))
            {
                parser.Parse(reader, fileDataStorage);
            }

            // The numeric device type is turned into the programming interface type, whose text
            // ends up in the HWtype attribute of the instruction XML.
            var progType = ProgrammingInterfaceType.GetProgInterfaceType(deviceType);
            var progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
            var settings = workspaceMgr_.GetFelixSettingsInterface(session.PortName);
            // The box is erased before the single image is written, and that image is committed as
            // the last target.
            felixCmds.Erase();
            // ComposeInstrMessages is an iterator, so its XML is built and logged only while
            // DownloadFelixFile enumerates it, after the erase.
            DownloadFelixFile(felixCmds,
                ComposeInstrMessages(progType, fileDataStorage, preservationAreas, settings.IncludeLinSection, settings.LinNad, settings.LinHwid),
                fileDataStorage,
                null,
                null,
                progressCallback,
                isLastTarget: true);

            return true;
        }

        /// <summary>
        /// Writes one target: the instruction pieces first, indexed from 0, then the binary blocks,
        /// then a commit. Progress covers only the binary blocks.
        /// </summary>
        private void DownloadFelixFile(IFelixCommands felixCmds,
                                       IEnumerable<string> instructions,
                                       BinaryDataContainer dataStorage,
                                       BinaryDataContainer dataBootloaderStorage,
                                       BinaryDataContainer dataExtFileStorage,
                                       IProgressCallback progressCallback,
                                       bool isLastTarget)
        {
            progressCallback.StartProgress("Writing feLix file");
            uint index = 0;
            foreach (var instruction in instructions)
            {
                // Indices restart at 0 for each target. The box tells targets apart by the commit
                // that ends each one.
                felixCmds.DownloadInstr(index, instruction);
                ++index;
            }

            // The total covers every block that will be sent, so the progress percentage spans the
            // image, the bootloader and the external flash data together.
            int blocksCount = dataStorage.GetDataBlocksCount();
            var existBootloader = dataBootloaderStorage != null;
            var existExternalFile = dataExtFileStorage != null;

            if (existBootloader)
            {
                blocksCount += dataBootloaderStorage.GetDataBlocksCount();
            }
            if (existExternalFile)
            {
                blocksCount += dataExtFileStorage.GetDataBlocksCount();
            }

            var imageBlocksWritten = 0;
            // Blocks are sent in a fixed order: image, then bootloader, then external flash.
            // imageBlocksWritten is passed by ref so the count carries over from one container to
            // the next.
            SendBinaryDataImage(dataStorage, progressCallback, blocksCount, ref imageBlocksWritten, felixCmds.DownloadImage);
            if (existBootloader)
            {
                SendBinaryDataImage(dataBootloaderStorage, progressCallback, blocksCount, ref imageBlocksWritten, felixCmds.DownloadBootloader);
            }
            if (existExternalFile)
            {
                SendBinaryDataImage(dataExtFileStorage, progressCallback, blocksCount, ref imageBlocksWritten, felixCmds.DownloadExtFlash);
            }

            // Only the last target commits with an empty argument; every earlier target passes
            // "yes". This argument is the only way the box can tell whether more targets follow in
            // the same package.
            felixCmds.Commit(isLastTarget ? string.Empty : "yes");
        }

        /// <summary>
        /// Sends every block of one container through the given command, which selects image,
        /// bootloader or external flash on the box. Each block's bytes are sent as a single Base64
        /// string.
        /// </summary>
        private void SendBinaryDataImage(BinaryDataContainer data, IProgressCallback progressCallback, int blocksCount, ref int writtenBlocks, Action<int, string> command)
        {
            foreach (var block in data.GetDataBlocks())
            {
                // The block address is cast to int. Addresses above int.MaxValue wrap to negative
                // values here.
                command((int)block.BlockAdress, ComposeImageMessage(block.BlockData));
                ++writtenBlocks;
                // Progress is counted over the combined number of blocks from the image,
                // bootloader and external flash data, so the bar rises once through 0..100 across
                // all three. For example, 3 image blocks and 1 bootloader block give 25, 50, 75,
                // 100. If blocksCount is zero, no block is sent, so this line never divides by
                // zero.
                progressCallback.OnProgress(writtenBlocks * 100 / blocksCount);
            }
        }

        /// <summary>
        /// Builds one instruction XML document: header, full erase, a flash element for each
        /// region, optional preserve and lin elements, and a closing tag. It yields the document as
        /// Base64 pieces.
        /// </summary>
        private IEnumerable<string> ComposeInstrMessages(ProgrammingInterfaceType progType, BinaryDataContainer dataStorage, IEnumerable<KeyValuePair<string, string>> preservationAreas, bool includeLinSection, string nad, string hwid)
        {
            List<byte> message = new List<byte>();
            // ASCII encoding turns any non-ASCII character in the values into "?".
            message.AddRange(Encoding.ASCII.GetBytes($"<instr HWtype='{progType}'>"));
            message.AddRange(Encoding.ASCII.GetBytes("<erase type='all' />"));

            foreach (var flashInstruction in dataStorage.GetFlashInstructions())
            {
                // Addresses and lengths use the X format, so uppercase hex without a prefix is
                // written.
                message.AddRange(Encoding.ASCII.GetBytes($"<flash addr='{flashInstruction.Address:X}' len='{flashInstruction.Length:X}' />"));
            }
            if (preservationAreas != null)
            {
                foreach (var area in preservationAreas)
                {
                    // Key and Value are strings, and string ignores the X format, so each area is
                    // written exactly as the user typed it, for example addr='1000'.
                    message.AddRange(Encoding.ASCII.GetBytes($"<preserve addr='{area.Key:X}' len='{area.Value:X}' />"));
                }
            }
            if (includeLinSection)
            {
                // The nad and hwid strings are inserted as given. Nothing is validated or escaped.
                message.AddRange(Encoding.ASCII.GetBytes($"<lin nad='{nad}' HWid='{hwid}'/>"));
            }

            message.AddRange(Encoding.ASCII.GetBytes("</instr>"));
            // A trailing zero byte ends the instruction text. UploadInstr removes every "\0" when
            // it reads the pages back, so this terminator and any padding never reach the parser.
            message.Add(0);

            log.Info(Encoding.ASCII.GetString(message.ToArray()));

            const int blockSize = 256;
            // The instruction XML is sent in 256-byte pieces, each Base64-encoded on its own, and
            // the last piece may be shorter. For example, a 600-byte message gives pieces of 256,
            // 256 and 88 bytes. The index passed to DownloadInstr in DownloadFelixFile is the
            // position of the piece in this sequence.
            for (int offset = 0, blockLength = 0; offset < message.Count; offset += blockLength)
            {
                blockLength = Math.Min(blockSize, message.Count - offset);
                // Each piece is encoded separately, so the box decodes every piece on its own.
                // Pieces are never split in the middle of a Base64 group.
                yield return Convert.ToBase64String(message.GetRange(offset, blockLength).ToArray());
            }
        }

        private string ComposeImageMessage(byte[] imageData)
        {
            return Convert.ToBase64String(imageData);
        }

        /// <summary>
        /// Unlike the other box operations, this runs the erase on the caller's thread without
        /// Task.Run, and it does not pause the file watcher.
        /// </summary>
        public void EraseProgrammingBox(string portName)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            var result = true;
            var errorCode = 0u;

            try
            {
                var felixCmds = session.Transport.GetFelixCommands();

                var progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
                progressCallback.StartProgress("Erasing");
                // There are only two progress points, 0 and 100, because Erase gives no
                // intermediate progress.
                progressCallback.OnProgress(0);
                felixCmds.Erase();
                progressCallback.OnProgress(100);
            }
            catch (TransportError ex)
            {
                result = false;
                errorCode = ex.ErrorCode;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing failed");
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to erase data uploaded to PB. Please, contact CALVORO for help.");
                workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing failed");
            }
            finally
            {
                workspaceMgr_.GetWorkspace(session.PortName).OnEraseFinished();
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                workspaceMgr_.OnOperationFinished(!result, errorCode);
            }
        }

        public void EraseTargetDevice(string portName)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            // Not awaited. Confirmation, erase and reporting all happen inside
            // EraseTargetDeviceAsync.
            EraseTargetDeviceAsync(session);
        }

        private async Task EraseTargetDeviceAsync(DeviceSession session)
        {
            var result = true;

            try
            {
                // Awaited directly, so the hardware ID read and the 50 ms pause before its first
                // await run on the calling thread, not on the thread pool.
                result = await HandleHardwareId(session, isExpert: true, operation: "erasing");
                if (result)
                {
                    result = await Task.Run(() => EraseTargetDeviceImpl(session));
                }

                if (result)
                {
                    workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing finished");
                    workspaceMgr_.GetUserInteractionInterface(session.PortName).Inform("Erasing finished");
                }
                else
                {
                    // A declined hardware ID check or a declined confirmation ends here. Because
                    // result is false, it is reported to OnOperationFinished as an error.
                    workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing canceled");
                }
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing failed");
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to erase PB saved image. Please, contact CALVORO for help.");
                workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing failed");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result);
                workspaceMgr_.GetWorkspace(session.PortName).OnEraseFinished();
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                ResumeFileWatcher();
            }
        }

        /// <summary>
        /// This returns Task&lt;bool&gt;. In EraseTargetDeviceAsync, Task.Run unwraps it, so the
        /// confirmation question is awaited before the result is read.
        /// </summary>
        private async Task<bool> EraseTargetDeviceImpl(DeviceSession session)
        {
            if (await workspaceMgr_.GetUserInteractionInterface(session.PortName).Ask("Are you sure you want to erase the target device firmware?", "EraseTargetDeviceImpl") == false)
            {
                return false;
            }

            // The watcher is paused only after the user confirms, so a declined question leaves
            // monitoring unchanged.
            SuspendFileWatcher();
            workspaceMgr_.GetWorkspace(session.PortName).Status("Erasing the target device");
            var progCmds = session.Transport.GetProgCommands();
            var progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
            var transport = session.Transport;
            // The box reports progress as decimal text. A non-numeric message makes int.Parse
            // throw inside the transport callback.
            Action<string> progressCB = (progressStr) =>
            {
                progressCallback.OnProgress(int.Parse(progressStr));
            };
            
            var messageID = transport.GetMessageID(MessageID.MsgID_Progress);
            // The progress callback is registered for the length of the operation and removed in
            // the finally block, so a failed command does not leave a stale handler on the port.
            transport.AddCallback(messageID, progressCB);
            progressCallback.StartProgress("Erasing the target device firmware");
            try
            {
                progCmds.Erase();
            }
            finally
            {
                // The bar is set to 100 even when the erase throws. EraseTargetDeviceAsync closes
                // it in its finally.
                progressCallback.OnProgress(100);
                transport.RemoveCallback(messageID);
            }

            return true;
        }

        public void ReadHwId(string portName, bool isFromCloud = false)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            // Not awaited, unlike the public async overload below, which lets callers wait for the
            // read to finish.
            ReadHwIdAsync(session, isFromCloud);
        }

        /// <summary>
        /// This public overload looks up the session and delegates to the private session-based
        /// overload.
        /// </summary>
        public async Task ReadHwIdAsync(string portName, bool isFromCloud = false)
        {
            var session = sessionMgr_.GetSession(portName);
            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            await ReadHwIdAsync(session, isFromCloud);
        }

        /// <summary>
        /// The cloud flag picks the Impl overload. The cloud overload returns the ID to the
        /// workspace, and the other overload shows the values to the user.
        /// </summary>
        private async Task ReadHwIdAsync(DeviceSession session, bool fromCloud = false)
        {
            var result = true;
            var errorCode = 0u;

            int? hwIdCloud = null;

            try
            {
                if (fromCloud)
                {
                    // The out argument writes into the captured hwIdCloud, which the finally
                    // passes to the workspace.
                    await Task.Run(() => ReadHwIdImpl(session, out hwIdCloud));
                }
                else
                {
                    await Task.Run(() => ReadHwIdImpl(session));
                }
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                if (fromCloud)
                {
                    // In cloud mode, errors are not shown. A null ID tells the workspace that the
                    // read failed.
                    hwIdCloud = null;
                }
                else
                {
                    workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                }
                // When the exception is a TransportError, its code goes to OnOperationFinished.
                // Other transport failures leave 0.
                if (ex is TransportError error)
                {
                    errorCode = error.ErrorCode;
                }
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                if (fromCloud)
                {
                    hwIdCloud = null;
                }
                else
                {
                    workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to read hardware id from connected device. Please, contact CALVORO for help.");
                }
            }
            finally
            {
                if (fromCloud)
                {
                    // In cloud mode, a null value here is the only sign of failure that the
                    // workspace receives.
                    workspaceMgr_.GetWorkspace(session.PortName).OnReadHwIdFinished(hwIdCloud);
                }
                else
                {
                    workspaceMgr_.GetWorkspace(session.PortName).OnReadHwIdFinished();
                }

                workspaceMgr_.OnOperationFinished(!result, errorCode);
            }
        }

        /// <summary>
        /// Reads the target's identification, keeps the progress bar visible with short pauses, and
        /// then shows every returned field except target in one message.
        /// </summary>
        private void ReadHwIdImpl(DeviceSession session)
        {
            var progCmds = session.Transport.GetProgCommands();
            IProgressCallback progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
            progressCallback.StartProgress("Reading hardware ID...");
            uint target, softwareNumber, major, minor, idData, hardwareId, serial, po;
            try
            {
                progressCallback.OnProgress(0);
                // Sleeps block the thread-pool thread. They let the 0 and 100 progress steps be
                // seen around a read that reports no intermediate progress.
                Thread.Sleep(10);
                progCmds.ReadHardwareId(out target, out softwareNumber, out major, out minor, out idData, out hardwareId, out serial, out po);
                progressCallback.OnProgress(100);
                Thread.Sleep(100);
            }
            finally
            {
                progressCallback.OnProgressFinished();
            }

            var info = $"Extracted HW ID data from device: software number {softwareNumber} version {major}.{minor}, id data {idData}, hardware id {hardwareId}, serial {serial}, po {po}";

            workspaceMgr_.GetUserInteractionInterface(session.PortName).Inform(info);
        }

        /// <summary>
        /// Public cloud variant. It logs every field, including target, and returns only the
        /// hardware ID, with no message to the user. The ID stays null if the read throws.
        /// </summary>
        public void ReadHwIdImpl(DeviceSession session, out int? hwId)
        {
            hwId = null;

            var progCmds = session.Transport.GetProgCommands();
            IProgressCallback progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
            log.Info($"Reading hardware ID data from device...");

            progressCallback.StartProgress($"Reading hardware ID...");

            try
            {
                progressCallback.OnProgress(0);
                Thread.Sleep(10);
                progCmds.ReadHardwareId(out var target, out var softwareNumber, out var major, out var minor, out var idData, out var hardwareId, out var serial, out var po);
                log.Info($"Received data from device: target:{target} sw_num:{softwareNumber} sw_maj:{major} sw_min:{minor} hw_id:{hardwareId} serial_num:{serial} po_num:{po}");
                progressCallback.OnProgress(100);
                // The hardware ID is cast to int. Values above int.MaxValue become negative.
                hwId = (int)hardwareId;
            }
            finally
            {
                progressCallback.OnProgressFinished();
            }
        }

        public void VerifyType(string portName)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            // Not awaited. Errors and completion are handled inside VerifyTypeAsync.
            VerifyTypeAsync(session);
        }

        private async Task VerifyTypeAsync(DeviceSession session)
        {
            var result = true;
            var errorCode = 0u;

            try
            {
                await Task.Run(() => VerifyTypeImpl(session));
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                if (ex is TransportError error)
                {
                    errorCode = error.ErrorCode;
                }
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to verify the connected target device type. Please, contact CALVORO for help.");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result, errorCode);
                workspaceMgr_.GetWorkspace(session.PortName).OnCheckDeviceTypeFinished();
                ResumeFileWatcher();
            }
        }

        private void VerifyTypeImpl(DeviceSession session)
        {
            // The watcher is paused on the thread-pool thread. VerifyTypeAsync resumes it in its
            // finally, even on failure.
            SuspendFileWatcher();

            var transport = session.Transport;
            var progCmds = transport.GetProgCommands();
            IProgressCallback progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);

            Action<string> progressCB = (progressStr) =>
            {
                progressCallback.OnProgress(int.Parse(progressStr));
            };
            var messageID = transport.GetMessageID(MessageID.MsgID_Progress);
            // Progress messages from the box move the bar while VerifyType runs. The handler is
            // removed in the finally so it does not outlive the command.
            transport.AddCallback(messageID, progressCB);
            progressCallback.StartProgress("Checking the target device");
            string expectedDeviceType, connectedDeviceType, id;
            try
            {
                progressCallback.OnProgress(0);
                Thread.Sleep(10);
                progCmds.VerifyType(out expectedDeviceType, out connectedDeviceType, out id);
                progressCallback.OnProgress(100);
                Thread.Sleep(100);
            }
            finally
            {
                transport.RemoveCallback(messageID);
                progressCallback.OnProgressFinished();
            }

            // A null or empty string from the box is shown as "Unknown", so the message always has
            // all three lines.
            var expectedTypeStr = "Expected device type:    " + (expectedDeviceType != null && expectedDeviceType.Length > 0 ? expectedDeviceType : "Unknown");
            var connectedTypeStr = "Connected device type: " + (connectedDeviceType != null && connectedDeviceType.Length > 0 ? connectedDeviceType : "Unknown");
            var info = expectedTypeStr + "\n" + connectedTypeStr + "\n" + "Id: " + (id != null && id.Length > 0 ? id : "Unknown");
            workspaceMgr_.GetUserInteractionInterface(session.PortName).Inform(info);
        }

        public void ProgramDevice(string portName, bool force)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            ProgramDeviceAsync(session, force);
        }

        /// <summary>
        /// Optionally warns about a selected file that was not downloaded, checks the hardware ID
        /// in expert mode, and then flashes the target from what the box holds.
        /// </summary>
        private async Task ProgramDeviceAsync(DeviceSession session, bool force)
        {
            var result = true;
            var errorCode = 0u;
            try
            {
                // The user is warned only when a file was selected but not yet downloaded. Passing
                // force skips the warning.
                if (!force && isInputFileSelected && !isInputFileDownloaded)
                {
                    if (await workspaceMgr_.GetUserInteractionInterface(session.PortName).Ask("You selected an input file but did not load it to PB.\n  If you continue, this file will not be the one programmed", "ProgramDeviceAsync") == false)
                    {
                        // The finally still runs on this return. It reports the operation as
                        // successful, because result is still true.
                        return;
                    }
                }

                var userAllowed = await HandleHardwareId(session, isExpert: true, operation: "programming");
                if (!userAllowed)
                {
                    // A declined hardware ID check also leaves result true, so it is not reported
                    // as an error.
                    workspaceMgr_.GetWorkspace(session.PortName).Status("Programming attempt canceled");
                    return;
                }
                workspaceMgr_.GetWorkspace(session.PortName).Status("Programming target device");
                SuspendFileWatcher();
                await Task.Run(() => DoProgramDevice(session));
            }
            catch (TransportError ex)
            {
                result = false;
                errorCode = ex.ErrorCode;
                Console.WriteLine(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Programming failed");
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Programming failed");
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to program target device. Please, contact CALVORO for help.");
                workspaceMgr_.GetWorkspace(session.PortName).Status("Programming failed");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result, errorCode);
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                workspaceMgr_.GetWorkspace(session.PortName).OnProgrammingFinished();
                ResumeFileWatcher();
            }
        }

        /// <summary>
        /// Flashes the target and returns the error code instead of throwing. Any exception that is
        /// not a TransportError also gives 0, so 0 alone does not mean success.
        /// </summary>
        private uint ProgramDeviceImpl(DeviceSession session, bool force)
        {
            var errorCode = 0u;
            try
            {
                DoProgramDevice(session);
            }
            catch (TransportError ex)
            {
                errorCode = ex.ErrorCode;
                Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Shared by the programming paths. It registers a progress handler for the box's progress
        /// messages, runs Flash, and sets the status to finished only if Flash returns without
        /// throwing.
        /// </summary>
        private void DoProgramDevice(DeviceSession session)
        {
            var transport = session.Transport;
            var progCmds = transport.GetProgCommands();
            IProgressCallback progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
            Action<string> progressCB = (progressStr) =>
            {
                progressCallback.OnProgress(int.Parse(progressStr));
            };
            var messageID = transport.GetMessageID(MessageID.MsgID_Progress);
            transport.AddCallback(messageID, progressCB);
            // The same progress interface as progressCallback, fetched a second time from the
            // workspace manager.
            workspaceMgr_.GetProgressCallbackInterface(session.PortName).StartProgress("Programming target device");
            try
            {
                progCmds.Flash();
                progressCallback.OnProgress(100);
            }
            finally
            {
                progressCallback.OnProgressFinished();
                transport.RemoveCallback(messageID);
            }
            workspaceMgr_.GetWorkspace(session.PortName).Status("Programming finished");
        }

        /// <summary>
        /// Loads the PB hex image, converts it to binary, and writes it through IBProgrammer while
        /// programming mode is on. Progress events from the programmer drive the progress bar.
        /// </summary>
        private void UpgradeIBDevice(DeviceSession session, string externalHexFile)
        {
            IProgressCallback progCB = workspaceMgr_.GetProgressCallbackInterface(session.PortName);
            progCB.StartProgress("Programming PB");
            // Programming mode stays on while this block runs. The setter switches it off when the
            // block exits, even when programming throws.
            using (var programmingMode = new ProgrammingModeSetter(session))
            {
                log.Info("Switched programming mode to true");

                // IBProgrammer works on the session's serial port directly, not through the
                // transport's command sets.
                var ibProg = new IBProgrammer(session.SerialPort);
                ibProg.OnProgrammingProgress += delegate (int overallProgress)
                {
                    progCB.OnProgress(overallProgress);
                };

                log.Info("Starting PB programming");

                var hexParser = new HexFileParser();

                log.Info("Parsing .hex file...");
                var program = new List<byte>();
                UInt64 programStart, programLength;

                try
                {
                    // An empty path selects the hex image embedded in this assembly. Any other
                    // path is read from disk.
                    if (externalHexFile != string.Empty)
                    {
                        using (var sr = new StreamReader(externalHexFile))
                        {
                            log.Info($"Use external file {externalHexFile}");
                            hexParser.ConvertToBin(sr, program);
                        }
                    }
                    else
                    {
                        var assembly = Assembly.GetExecutingAssembly();
                        // The resource name is built from the assembly's name, so renaming the
                        // assembly changes the name looked up here.
                        var hexFileName = assembly.GetName().Name + ".Resources.pt.hex";
                        var stream = assembly.GetManifestResourceStream(hexFileName);

                        // A missing resource is turned into a plain exception here, which the
                        // catch below wraps like any other load failure.
                        if (stream == null)
                        {
                            throw new Exception("pt.hex was not found");
                        }

                        using (var sr = new StreamReader(stream, new System.Text.ASCIIEncoding()))
                        {
                            log.Info("Use embadded hex file");
                            hexParser.ConvertToBin(sr, program);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every parse or load failure reaches the caller as IBProgrammerException,
                    // with the cause kept as the inner exception.
                    throw new IBProgrammerException("Failed to convert hex file to bin", e);
                }
                // The program starts at the lowest address found in the hex file. Its length is
                // the number of bytes in the converted program.
                programStart = hexParser.LowestAddress;
                // For example, a hex file whose lowest address is 0x8000 and which converts to
                // 4096 bytes gives start 0x8000 and length 4096.
                programLength = (UInt64)program.Count;

                session.SetCompatibleSpeed();
                // Before the firmware is written, the port is set back to the compatible speed and
                // communication is restarted in programming mode.
                session.StartPortCommunication(true);

                ibProg.Program(program, programStart, programLength);
                log.Info("Finished programming");
            }

            log.Info("Switched programming mode to false");

            // Reached only on success. On failure, callers close the progress display in their own
            // finally blocks.
            progCB.OnProgressFinished();
        }

        public void CompareImage(string portName)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            // Not awaited. The result is reported through the workspace manager by
            // CompareImageAsync.
            CompareImageAsync(session);
        }

        private async Task CompareImageAsync(DeviceSession session)
        {
            var result = true;
            try
            {
                await Task.Run(() => CompareImageImpl(session));
                // Idle is set only when the compare completes without throwing. Failures set
                // "Comparing failed" instead.
                workspaceMgr_.GetWorkspace(session.PortName).Status("Idle");
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Comparing failed");
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to compare the image inside target device. Please, contact CALVORO for help.");
                workspaceMgr_.GetWorkspace(session.PortName).Status("Comparing failed");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result);
                workspaceMgr_.GetWorkspace(session.PortName).OnCompareImageFinished();
                workspaceMgr_.GetProgressCallbackInterface(session.PortName).OnProgressFinished();
                ResumeFileWatcher();
            }
        }

        /// <summary>
        /// Asks the box to compare the target's flash with the image it holds. A mismatch must
        /// surface as an exception, because the success message follows the command
        /// unconditionally.
        /// </summary>
        private void CompareImageImpl(DeviceSession session)
        {
            SuspendFileWatcher();
            workspaceMgr_.GetWorkspace(session.PortName).Status("Comparing");
            var transport = session.Transport;
            var progCmds = transport.GetProgCommands();
            IProgressCallback progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);

            Action<string> progressCB = (progressStr) =>
            {
                progressCallback.OnProgress(int.Parse(progressStr));
            };
            var messageID = transport.GetMessageID(MessageID.MsgID_Progress);
            transport.AddCallback(messageID, progressCB);
            progressCallback.StartProgress("Comparing target flash");

            try
            {
                // The out result is discarded, so reaching the next statement only means the
                // command returned without throwing.
                progCmds.CompareImage(out _);
            }
            finally
            {
                transport.RemoveCallback(messageID);
            }

            workspaceMgr_.GetUserInteractionInterface(session.PortName).Inform("The image in target device matches the image in PB");
        }

        /// <summary>
        /// Awaited, so callers can wait until the file is written or the failure has been reported.
        /// </summary>
        public async Task UploadFlash(string portName, IEnumerable<KeyValuePair<int, int>> chunksToUpload, string fileToSave)
        {
            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                workspaceMgr_.GetUserInteractionInterface(session?.PortName ?? string.Empty).Error("Unexpected error occurred. Please, try restarting the application.");
                return;
            }

            await UploadFlashAsync(session, chunksToUpload, fileToSave);
        }

        private async Task UploadFlashAsync(DeviceSession session, IEnumerable<KeyValuePair<int, int>> chunksToUpload, string fileToSave)
        {
            var result = true;
            try
            {
                await Task.Run(() => UploadFlashImpl(session, chunksToUpload, fileToSave));
                workspaceMgr_.GetWorkspace(session.PortName).Status("Reading finished");
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Inform("The target device flash was saved successfully");
            }
            catch (TransportException ex)
            {
                result = false;
                log.Error(ex.Message);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error(ex.Message);
                workspaceMgr_.GetWorkspace(session.PortName).Status("Reading failed");
            }
            catch (Exception ex)
            {
                result = false;
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                workspaceMgr_.GetUserInteractionInterface(session.PortName).Error("Failed to upload flash from target device. Please, contact CALVORO for help.");
                workspaceMgr_.GetWorkspace(session.PortName).Status("Reading failed");
            }
            finally
            {
                workspaceMgr_.OnOperationFinished(!result);
                workspaceMgr_.GetWorkspace(session.PortName).OnUploadFlashFinished();
                ResumeFileWatcher();
            }
        }

        /// <summary>
        /// Reads each requested address range from the target, collects the ranges as records, and
        /// then writes them all as encoded text to the given file.
        /// </summary>
        private void UploadFlashImpl(DeviceSession session, IEnumerable<KeyValuePair<int, int>> chunksToUpload, string fileToSave)
        {
            SuspendFileWatcher();
            workspaceMgr_.GetWorkspace(session.PortName).Status("Reading the target device");
            var transport = session.Transport;
            var progCmds = transport.GetProgCommands();
            RecordsStorage storage = new RecordsStorage();
            IProgressCallback progressCallback = workspaceMgr_.GetProgressCallbackInterface(session.PortName);

            Action<string> progressCB = (progressStr) =>
            {
                progressCallback.OnProgress(int.Parse(progressStr));
            };
            var messageID = transport.GetMessageID(MessageID.MsgID_Progress);
            transport.AddCallback(messageID, progressCB);
            progressCallback.StartProgress("Reading target flash");

            try
            {
                foreach (var chunkToUpload in chunksToUpload)
                {
                    // Each chunk is a start address and length pair. The replies are Base64 pieces
                    // that are joined into one record at that address.
                    var rawData = progCmds.UploadFlash(chunkToUpload.Key, chunkToUpload.Value);
                    List<byte> data = new List<byte>();
                    foreach (var dataPart in rawData)
                    {
                        data.AddRange(Convert.FromBase64String(dataPart));
                    }
                    log.Info("Received data:");
                    log.Info(Utils.PrintArray(data.ToArray()));
                    // Each chunk becomes one record placed at its start address. The records are
                    // encoded later, in the order MotFileEncoder returns them.
                    storage.AddRecord(data.ToArray(), (UInt64)chunkToUpload.Key);
                }
                progressCallback.OnProgress(100);
                Thread.Sleep(100);
            }
            finally
            {
                transport.RemoveCallback(messageID);
                progressCallback.OnProgressFinished();
            }

            // The collected records are saved as a .mot file.
            var encoder = new MotFileEncoder(storage);

            // The file is opened only after every chunk has been read, so a failed read leaves any
            // existing file unchanged. A successful read creates or overwrites it.
            using (var sw = new StreamWriter(fileToSave))
            {
                foreach (var chunk in encoder.GetEncodedStrings())
                {
                    sw.Write(chunk);
                }
            }
        }

        /// <summary>
        /// Selecting a new input file stops file monitoring and marks the file as not yet
        /// downloaded. ProgramDeviceAsync uses that mark for its warning.
        /// </summary>
        public void OnInputFileSelected()
        {
            DisposeFileWatcher();
            isInputFileSelected = true;
            isInputFileDownloaded = false;
        }

        /// <summary>
        /// Reads the committed instruction pages back from the box, decodes each page from Base64
        /// as ASCII, and joins them into one XML string for FeLixInstrParser.
        /// </summary>
        private string UploadInstr(DeviceSession session, UInt32 pageCount)
        {
            var felixCmds = session.Transport.GetFelixCommands();

            uint index = 0;
            var instrBuilder = new StringBuilder();
            instrBuilder.Append("<root>");
            // The loop runs at least once, so page 0 is requested even when pageCount is zero. The
            // pages are wrapped in a single <root> element so they parse as one XML document.
            do
            {
                felixCmds.UploadInstr(index++, out var base64InstrPage);
                var rawInstrPage = Encoding.ASCII.GetString(Convert.FromBase64String(base64InstrPage));
                var instr = rawInstrPage.Replace("\0", "");
                instrBuilder.Append(instr);
            } while (index < pageCount);

            instrBuilder.Append("</root>");
            log.Info(instrBuilder.ToString());
            return instrBuilder.ToString();
        }

        /// <summary>
        /// Returns true with the page count when a committed image exists. Code 137 is the only
        /// transport error that is turned into a false result.
        /// </summary>
        private bool CheckCommit(DeviceSession session, out UInt32 pageCount)
        {
            var felixCmds = session.Transport.GetFelixCommands();

            try
            {
                pageCount = felixCmds.CheckCommit();
            }
            catch (TransportError ex)
            {
                // Error code 137 from CheckCommit is treated as "no committed image": it returns
                // false with zero pages and does not throw. Every other transport error is passed
                // on to the caller.
                if (ex.ErrorCode == 137u)
                {
                    pageCount = 0;
                    return false;
                }
                else
                {
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false without contacting the box when the port name is empty or unknown. True
        /// only means that reprogramming was attempted, because ReprogramDevice handles its own
        /// failures.
        /// </summary>
        public async Task<bool> UpdateFirmware(string externalHexFile, string portName, bool inFastMode)
        {
            if (string.IsNullOrEmpty(portName))
            {
                return false;
            }

            var session = sessionMgr_.GetSession(portName);

            if (session == null)
            {
                return false;
            }

            // The button stays disabled until ReprogramDevice finishes on the thread pool, because
            // that method enables it again at its end.
            uiCallback_.ForceIsConnectionButtonEnabled(false);

            await Task.Run(() => ReprogramDevice(session, inFastMode, externalHexFile));

            return true;
        }

        /// <summary>
        /// Reprograms the box with the given hex file, or with the embedded one when the path is
        /// empty. It then reconnects at the chosen speed, and disconnects if that fails.
        /// </summary>
        private void ReprogramDevice(DeviceSession session, bool inFastMode, string externalHexFile)
        {
            var portName = session.PortName;
            try
            {
                session.SetCompatibleSpeed();
                // Speed is set back to compatible before data flow stops. OnDeviceConnected has
                // already set compatible speed before it stops data flow.
                session.StopDataFlow();
                UpgradeIBDevice(session, externalHexFile);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                // Unlike OnDeviceConnected, every failure here shows the exception's own text to
                // the user.
                workspaceMgr_.GetUserInteractionInterface(portName).Error($"Failed to reprogram PB with error: {ex.Message}");
            }
            finally
            {
                workspaceMgr_.GetProgressCallbackInterface(portName).OnProgressFinished();
            }

            // The version is read again whether or not reprogramming succeeded. If it fails, the
            // port is disconnected rather than left half-configured.
            try
            {
                GetVersion(session, out uint major, out uint minor);

                SessionEstablishConnectionToDevice(session, portName, major, minor, inFastMode);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                session.DisconnectPort();
            }

            uiCallback_.ForceIsConnectionButtonEnabled(true);
        }

        /// <summary>
        /// Compares the target's hardware ID and data version with the values expected from the
        /// settings. Returns false when they differ or when the user declines a question about a
        /// missing ID.
        /// </summary>
        private async Task<bool> HandleHardwareId(DeviceSession session, bool isExpert, string operation)
        {
            // Stays 0 on a successful read, holds the code for coded transport errors, and is null
            // for other failures. The lookup below depends on these three states.
            uint? error = 0;
            uint? expectedHardwareId = null;
            uint? expectedHardwareDataVersion = null;
            uint? connectedHardwareId = null;
            uint? connectedHardwareDataVersion = null;

            var userAllowed = true;

            try
            {
                workspaceMgr_.GetWorkspace(session.PortName).Status("Checking Hardware ID");

                // Only the ID data and the hardware ID are kept. The ID data is treated as the
                // hardware data version in the comparisons below.
                session.Transport.GetProgCommands().ReadHardwareId(out _, out _, out _, out _, out var idData, out var hardwareId, out _, out _);
                connectedHardwareId = hardwareId;
                connectedHardwareDataVersion = idData;
            }

            catch (HwIdReadTransportError ex)
            {
                connectedHardwareId = null;

                log.Error(ex.Message);
                error = ex.ErrorCode;
            }
            catch (TransportError ex)
            {
                connectedHardwareId = null;

                log.Error(ex.Message);
                error = ex.ErrorCode;
                }
            catch (TransportException ex)
            {
                connectedHardwareId = null;

                log.Error(ex.Message);
                error = null;
            }
            catch (Exception ex)
            {
                connectedHardwareId = null;

                log.Error(ex.Message);
                error = null;
                }
            finally
            {
                // This short pause always runs after the hardware ID read, whether it succeeded or
                // failed, before any further traffic on the port.
                Thread.Sleep(50);
            }

            // Expected hardware values are looked up only when the read succeeded (error 0) or
            // failed with code 212 or 230. Any other failure leaves both expected and connected
            // values null, so none of the branches below runs and the operation is allowed without
            // asking.
            if (error == 0 || error == 212 || error == 230)
            {
                if (isExpert)
                {
                    // In expert mode, the expected values come from the image the box reported as
                    // committed, not from the selected package.
                    if (workspaceMgr_.GetLixSettingsInterface(session.PortName).UploadedOnPb != null)
                    {
                        try
                        {
                            var hwInfo = workspaceMgr_.GetLixSettingsInterface(session.PortName).UploadedOnPb;
                            // The hardware values stored for the image on the box are parsed as
                            // decimal text, as FeLixInstrParser reads them. If either value fails to parse, both expected values are
                            // cleared and the check falls back to the "no Hardware ID in LIX"
                            // question.
                            expectedHardwareId = uint.Parse(hwInfo.HardwareId);
                            expectedHardwareDataVersion = uint.Parse(hwInfo.HardwareDataVersion);
                        }
                        catch
                        {
                            expectedHardwareId = null;
                            expectedHardwareDataVersion = null;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // In non-expert mode, only the first target entry supplies the expected
                        // values. An empty list is caught by the catch block and counts as "no
                        // expected ID".
                        var hwInfo = workspaceMgr_.GetLixSettingsInterface(session.PortName).TargetEntries.First();
                        expectedHardwareId = hwInfo.HardwareId;
                        expectedHardwareDataVersion = hwInfo.HardwareDataVersion;
                    }

                    catch
                    {
                        expectedHardwareId = null;
                        expectedHardwareDataVersion = null;
                    }
                }
            }

            // For example, a successful read of ID 5 in expert mode with no committed image
            // information leaves expected null, so the user is asked whether to continue.
            if (connectedHardwareId != null && expectedHardwareId == null)
            {
                userAllowed =
                    await
                            workspaceMgr_.GetUserInteractionInterface(session.PortName)
                                .Ask(
                                    "LIX file do not contain Hardware ID, please ensure compatibility.\nWould you like to continue " + operation + " attempt?", "HandleHardwareId");
            }
            else if (expectedHardwareId != null && connectedHardwareId == null)
            {
                var errorMessage = "HWID could not be read, please ensure compatibility.";
                // Code 230 means the target has no HWID. Any other read failure gets the generic
                // message.
                if (error == 230)
                {
                    errorMessage = "Target device has no HWID.";
                }

                userAllowed =
                    await
                        workspaceMgr_.GetUserInteractionInterface(session.PortName)
                            .Ask(
                                $"{errorMessage}\nWould you like to continue {operation} attempt?", "HandleHardwareId");
            }
            else if (connectedHardwareId != null && expectedHardwareId != null)
            {
                // A differing ID always blocks the operation, and no question is asked. The data
                // version is compared only when both sides have one.
                if (connectedHardwareId != expectedHardwareId)
                {
                    workspaceMgr_.GetUserInteractionInterface(session.PortName).Warn($"Hardware ID from lix file ({expectedHardwareId}) does not match the one on device ({connectedHardwareId}).");
                    userAllowed = false;
                }
                else if (connectedHardwareDataVersion != null && expectedHardwareDataVersion != null && connectedHardwareDataVersion != expectedHardwareDataVersion)
                {
                    workspaceMgr_.GetUserInteractionInterface(session.PortName).Warn($"Hardware ID data version from lix file ({expectedHardwareDataVersion}) does not match the one on device ({connectedHardwareDataVersion}).");
                    userAllowed = false;
                }
            }

            // When both IDs are null, which happens for 212 or 230 with no expected ID as well as
            // for any other read failure, the operation goes ahead without a question.
            return userAllowed;
        }

        public void Dispose()
        {
            // Each connected session has its progress callback removed and pinging stopped before
            // it is closed and its port disconnected.
            foreach (var session in sessionMgr_.ConnectedSessions)
            {
                session.Transport.RemoveCallback(session.Transport.GetMessageID(MessageID.MsgID_Progress));
                session.StopPing();
                session.CloseSession();
                session.DisconnectPort();
            }

            DisposeFileWatcher();
        }

        /// <summary>
        /// This class switches programming mode on when it is created and off once when it is
        /// disposed, so programming mode is tied to a using block.
        /// </summary>
        private class ProgrammingModeSetter : IDisposable
        {
            /// <summary>
            /// The session whose programming mode this object turns on, held until Dispose turns it
            /// off.
            /// </summary>
            private DeviceSession m_Session;
            private bool m_Disposed = false;

            public ProgrammingModeSetter(DeviceSession session)
            {
                m_Session = session;
                // If this call throws, the constructor fails and no using block starts, so no
                // switch-off is attempted.
                m_Session.SetProgrammingMode(true);
            }

            public void Dispose()
            {
                // Repeated calls to Dispose switch programming mode off only once.
                if (m_Disposed == false)
                {
                    // The flag is set only after the call returns, so if switching off throws, a
                    // later Dispose tries again.
                    m_Session.SetProgrammingMode(false);
                    m_Disposed = true;
                }
            }
        }
    }
}
