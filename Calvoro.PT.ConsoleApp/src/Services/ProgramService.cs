/*
 * Drives one console run that connects to a programming box (PB), gets a lix package and then
 * uploads it, programs the device with it, and can erase it afterwards. The package comes from a
 * local path, or from a cloud download chosen by the device's hardware ID. CoreLogic is given this
 * object as its workspace manager and reports back through ConnectionEstablished, LixFileLoaded,
 * CheckFinished, OnOperationFinished and OnDisconnect. _currentState records which step a callback
 * answers. Error paths set _errorCode and call Disconnect, and OnDisconnect turns the recorded
 * codes into the value that completes ExitCode. A one-shot timer ends the run with PBNotConnected
 * if no device event arrives in time, and syncObj keeps that timer and the first device event from
 * both acting.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Calvoro.PT.Core;
using Calvoro.PT.GUI;
using PTGUI;

namespace Calvoro.PT.ConsoleApp.Services
{
    class ProgramService : IWorkspaceManager
    {
        /// <summary>
        /// Milliseconds the one-shot timer waits for the first device event before the run ends
        /// with PBNotConnected.
        /// </summary>
        private const int ConnectionEstablishedTimeout = 3000;

        private WorkspaceMock _workspaceMock;
        private CoreLogic _coreLogic;
        private DeviceChangedMonitor _deviceChangedMonitor;
        private ConnectionStatusMock _connectionStatusMock;

        private string _portName;
        private string _lixFile;
        private string _lixCloudKey;
        private string _lixFileVersionFromCloud;

        /// <summary>
        /// Completed through TrySetResult, so only the first exit code is kept and any later
        /// _onExit call is ignored.
        /// </summary>
        private readonly TaskCompletionSource<int> _tcs = new TaskCompletionSource<int>();

        public Task<int> ExitCode => _tcs.Task;

        private bool _fastComunication;
        private bool _lixFileLatestReleased;
        private bool _erase;
        private bool _noProg;

        private Action<int> _onExit;
        /// <summary>
        /// Starts at HwIdCheck, the enum's first member, until a step assigns it.
        /// </summary>
        private StateAction _currentState;

        /// <summary>
        /// Stays at its default of 0, which no member uses, when nothing fails, so OnDisconnect
        /// then reports 0.
        /// </summary>
        private ErrorCodes _errorCode;
        /// <summary>
        /// When nonzero, OnDisconnect reports this value in place of _errorCode.
        /// </summary>
        private uint _transportErrorCode;
        private System.Threading.Timer _connectionEstablishedTimer;
        /// <summary>
        /// Guards _connectionEstablishedTimer between the device-event handler and the timer
        /// callback, which can run on different threads.
        /// </summary>
        private object syncObj = new object();

        public ProgramService(string portName, string lixFile,
            string cloudKey, bool lixFileLatestReleased, string lixFileVersionFromCloud,
            bool fastComunication,
            bool erase, bool noProg)
        {
            // Only a run with no local path but a cloud key needs the download function code from
            // app config, and it is checked before any device work starts.
            if (string.IsNullOrEmpty(lixFile) && !string.IsNullOrEmpty(cloudKey) && string.IsNullOrEmpty(AppConfigHelper.GetAzureDownloadFunctionCode()))
            {
                throw new ConsoleModeException(ErrorCodes.CloudFunctionCodeIsNotSpecified, "Cloud download function code is not specified");
            }

            if (!string.IsNullOrEmpty(portName))
            {
                // Upper-cased so that OnDevicesDetected, which upper-cases each available port,
                // matches the name regardless of case.
                _portName = portName.ToUpper();
            }

            _fastComunication = fastComunication;
            _erase = erase;
            _noProg = noProg;
            _lixFile = lixFile;
            // All exits go through here, including the timer callback, the port-selection errors
            // and OnDisconnect.
            _onExit = (code) => _tcs.TrySetResult(code);
            _lixCloudKey = cloudKey;
            _lixFileLatestReleased = lixFileLatestReleased;
            _lixFileVersionFromCloud = lixFileVersionFromCloud;

            _workspaceMock = new WorkspaceMock();
            _connectionStatusMock = new ConnectionStatusMock(false);
            // CoreLogic receives this object as its manager, so its results come back through the
            // IWorkspaceManager methods below.
            _coreLogic = new CoreLogic(_connectionStatusMock, this);
            InitDeviceMonitor();
        }

        private void InitDeviceMonitor()
        {
            // Shared instance, and Disconnect unsubscribes, stops and disposes it.
            _deviceChangedMonitor = DeviceChangedMonitor.Instance;
            _deviceChangedMonitor.DeviceChangeDetected += OnDeviceChanged;
            Console.WriteLine("Waiting for device connection...");
            // One-shot timer: a period of Infinite means the callback fires at most once, after
            // ConnectionEstablishedTimeout. Made before the monitor starts, so that the first
            // device event finds it to cancel.
            _connectionEstablishedTimer = new System.Threading.Timer(ConnectionEstablishedTimerCallback, null,
                ConnectionEstablishedTimeout, System.Threading.Timeout.Infinite);
            _deviceChangedMonitor.Start();
        }

        /// <summary>
        /// The first device event of either kind, connect or disconnect, stops and drops the timer
        /// under syncObj, so a timeout that fires later finds null and does nothing. The event is
        /// then handed to CoreLogic, which reports back through OnDevicesDetected.
        /// </summary>
        private async void OnDeviceChanged(bool connected, uint numDevices)
        {
            lock (syncObj)
            {
                if (_connectionEstablishedTimer != null)
                {
                    _connectionEstablishedTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    _connectionEstablishedTimer.Dispose();
                    _connectionEstablishedTimer = null;
                }
            }

            await _coreLogic.OnUSBDeviceChanged(connected, numDevices, true,
                (res) => {
                    OnDevicesDetected(res);
                });
        }

        /// <summary>
        /// Chooses a port from CoreLogic's list. A named port that is listed gets connected. With
        /// no name given and nothing connected yet, a single port such as {COM3} gets connected,
        /// and two or more such as {COM3, COM4} are printed before the run exits with 105. A named
        /// port that is not listed exits with 104, whether the list is empty or not. When no name
        /// is given but a port is already connected, no branch matches and nothing happens.
        /// </summary>
        private void OnDevicesDetected(uint res)
        {
            try
            {
                var avaliablePorts = _coreLogic.Ports;
                if (!string.IsNullOrEmpty(_portName) && avaliablePorts.Any(x => x.ToUpper() == _portName))
                {
                    // Waits for the connection to complete, so any exception it throws reaches the
                    // catch below.
                    _coreLogic.ConnectDevice(_portName, _fastComunication).GetAwaiter().GetResult();
                    return;
                }

                if (string.IsNullOrEmpty(_portName) && avaliablePorts.Count == 1 && !_coreLogic.ConnectedPorts.Any())
                {
                    var port = avaliablePorts.FirstOrDefault();
                    _coreLogic.ConnectDevice(port, _fastComunication).GetAwaiter().GetResult();
                    return;
                }

                if (string.IsNullOrEmpty(_portName) && avaliablePorts.Count > 1 && !_coreLogic.ConnectedPorts.Any())
                {
                    Console.WriteLine("Please specify port, avaliablePorts: ");
                    foreach (var port in avaliablePorts)
                    {
                        Console.WriteLine(port);
                    }
                    _onExit(Convert.ToInt32(ErrorCodes.MultiplePortAvailableNoPortArg));
                    return;
                }

                if (!string.IsNullOrEmpty(_portName) && avaliablePorts.Count > 0)
                {
                    Console.WriteLine("Port:" + _portName + " is not connected, avaliablePorts: ");
                    foreach (var port in avaliablePorts)
                    {
                        Console.WriteLine(port);
                    }
                    _onExit(Convert.ToInt32(ErrorCodes.SpecifiedPortIsNotAvailable));
                    return;
                }

                if (!string.IsNullOrEmpty(_portName) && avaliablePorts.Count == 0)
                {
                    Console.WriteLine("Port:" + _portName + " is not connected, no avaliablePorts");
                    _onExit(Convert.ToInt32(ErrorCodes.SpecifiedPortIsNotAvailable));
                    return;
                }

            }
            catch (Exception error)
            {
                // The timer is gone by now, so the run ends here, e.g. when the port cannot be opened.
                Console.WriteLine(error.Message);
                _onExit(Convert.ToInt32(ErrorCodes.UnknownError));
            }
        }

        private void ConnectionEstablishedTimerCallback(object state)
        {
            lock (syncObj)
            {
                if (_connectionEstablishedTimer != null)
                {
                    Console.WriteLine("PB is not connected.");
                    _connectionEstablishedTimer.Dispose();
                    _connectionEstablishedTimer = null;
                    _onExit(Convert.ToInt32(ErrorCodes.PBNotConnected));
                }
            }
        }

        public int GuiVersionMajor => CoreLogic.GuiVersionMajor;
        public int GuiVersionMinor => CoreLogic.GuiVersionMinor;

        /// <summary>
        /// Each call gets a fresh console progress printer, whatever the port.
        /// </summary>
        public IProgressCallback GetProgressCallbackInterface(string portName)
        {
            return new ProgressCallbackMock();
        }

        public IUserInteraction GetUserInteractionInterface(string portName)
        {
            return new UserInteractionMock();
        }

        /// <summary>
        /// The workspace and both settings getters hand out the same mock for every port.
        /// </summary>
        public IWorkspace GetWorkspace(string portName)
        {
            return _workspaceMock;
        }

        public ILixSettings GetLixSettingsInterface(string portName)
        {
            return _workspaceMock;
        }

        public IFelixSettings GetFelixSettingsInterface(string portName)
        {
            return _workspaceMock;
        }

        /// <summary>
        /// Stores the port actually connected, which may be the one picked automatically. With a
        /// local path and no cloud key, the package is selected at once. Otherwise the hardware ID
        /// is read first, and the cloud lookup continues in OnOperationFinished under HwIdCheck.
        /// </summary>
        public async Task ConnectionEstablished(string portName)
        {
            _portName = portName;
            Console.WriteLine("Connection established");
            if (string.IsNullOrEmpty(_lixCloudKey) && !string.IsNullOrEmpty(_lixFile))
            {
                _coreLogic.OnInputFileSelected();
                if (!string.IsNullOrEmpty(_portName) && !string.IsNullOrEmpty(_lixFile))
                {
                    _coreLogic.OnLixFileSelected(_portName, _lixFile, false, true);
                    _currentState = StateAction.LoadLix;
                }
            }
            else
            {
                await _coreLogic.ReadHwIdAsync(_portName, true);
                // Nothing assigns _currentState before this point on this path, so it already
                // holds HwIdCheck even if the read's callback arrives before the await returns.
                _currentState = StateAction.HwIdCheck;
            }
        }

        /// <summary>
        /// On failure the run ends with 106. On success the workspace is started, and
        /// CheckFinished, in the LoadLix state, then acts on whether the same package is already on
        /// the PB.
        /// </summary>
        public void LixFileLoaded(bool error)
        {
            if (error)
            {
                _errorCode = ErrorCodes.ErrorLodingLixFromFile;
                Disconnect();
                return;
            }
            System.Threading.Thread.Sleep(1000);
            Console.WriteLine("Lix file loaded: " + _lixFile);
            Console.WriteLine("Check is lix file already loaded to PB...");
            _currentState = StateAction.LoadLix;
            _coreLogic.OnWorkspaceStartedConsole(_portName);
        }

        /// <summary>
        /// Dispatches on _currentState, because one callback reports the end of every step.
        /// </summary>
        public void OnOperationFinished(bool error, uint transportErrorCode)
        {
            switch (_currentState)
            {
                // A failed hardware ID read is only reported, and the cloud lookup still runs with
                // whatever HardwareId holds.
                case StateAction.HwIdCheck:
                    {
                        if (error)
                        {
                            Console.WriteLine($"No hardware id obtained from connected device.");
                        }
                        else
                        {
                            Console.WriteLine($"Hardware ID from device: {_workspaceMock.HardwareId}");
                        }
                        string vMaj = null;
                        string vMin = null;
                        // A specific version is used only when the latest release is not
                        // requested. For example, "2.7" gives major "2" and minor "7", while "2"
                        // or "2.7.1" leave both null, so the lookup runs without a version.
                        if (!_lixFileLatestReleased && !string.IsNullOrWhiteSpace(_lixFileVersionFromCloud))
                        {
                            var parts = _lixFileVersionFromCloud.Split('.');
                            if (parts != null && parts.Length == 2)
                            {
                                vMaj = parts[0];
                                vMin = parts[1];
                            }
                        }
                        // Waits for the link here. An empty result, whether the file was not
                        // found, an error occurred or no platform was chosen, ends the run with
                        // 113.
                        var link = GetBlobFileLink(
                            string.Empty, _lixCloudKey, vMaj, vMin,
                            _lixFileLatestReleased, _workspaceMock.HardwareId).GetAwaiter().GetResult();

                        if (!string.IsNullOrEmpty(link))
                        {
                            // The downloaded path replaces _lixFile and goes through the same
                            // checks as a local argument.
                            _lixFile = PTGUI.Services.DownloadFileFromAzureService.DownloadFileFromBlob(link);
                        }
                        else
                        {
                            if (_lixFileLatestReleased)
                            {
                                Console.WriteLine($"Released version of lix file was not found in the cloud by key {_lixCloudKey} with HW ID: {_workspaceMock.HardwareId}");
                            }
                            else
                            {
                                Console.WriteLine("Lix file was not found in the cloud by key " + _lixCloudKey);
                            }
                            _errorCode = ErrorCodes.LixFileWasNotFoundInCloud;
                            Disconnect();
                            return;
                        }


                        // The checks run in order: empty gives 101, a path that is not rooted or
                        // lacks ".lix" anywhere in it gives 102, and a missing file gives 103. For
                        // example, "pkg.lix" fails because it is relative, while "C:\\a.LIX"
                        // passes.
                        if (string.IsNullOrEmpty(_lixFile))
                        {
                            Console.WriteLine("Lix file argument was not specified");
                            _errorCode = ErrorCodes.NoLixArg;
                            Disconnect();
                            return;
                        }
                        if (!System.IO.Path.IsPathRooted(_lixFile) || !_lixFile.ToLower().Contains(".lix"))
                        {
                            Console.WriteLine("Specified Lix file argument is incorrect");
                            _errorCode = ErrorCodes.InvalidLixArg;
                            Disconnect();
                            return;
                        }
                        if (!System.IO.File.Exists(_lixFile))
                        {
                            Console.WriteLine("File does not exist. Check specified lix file path.");
                            _errorCode = ErrorCodes.LixFileNotFound;
                            Disconnect();
                            return;
                        }

                        // The state is set before selecting the file, so the callbacks that follow
                        // are handled as LoadLix.
                        _currentState = StateAction.LoadLix;
                        _coreLogic.OnInputFileSelected();
                        if (!string.IsNullOrEmpty(_portName) && !string.IsNullOrEmpty(_lixFile))
                        {
                            _coreLogic.OnLixFileSelected(_portName, _lixFile, false, true);
                        }
                    }
                    break;
                // Only a failure needs handling here, and it ends the run with 106.
                case StateAction.LoadLix:
                    {
                        if (error)
                        {
                            _errorCode = ErrorCodes.ErrorLodingLixFromFile;
                            Disconnect();
                            return;
                        }
                    }
                    break;
                // A failed upload ends the run with 108.
                case StateAction.LoadToPB:
                    {
                        if (error)
                        {
                            _errorCode = ErrorCodes.ErrorLoadLixToPB;
                            Disconnect();
                            return;
                        }

                        Console.WriteLine("Lix file uploaded to PB");
                        if (_noProg)
                        {
                            Disconnect();
                        }
                    }
                    break;
                // A programming failure is recorded as 109 without stopping the run, so an erase
                // still follows when requested. If the erase also fails, 116 overwrites 109. The
                // transport code is kept either way.
                case StateAction.ProgramDevice:
                    {
                        if (error)
                        {
                            _errorCode = ErrorCodes.ErrorProgrammingDevice;
                        }
                        _transportErrorCode = transportErrorCode;

                        if (_erase)
                        {
                            _currentState = StateAction.EraseDevice;
                            Console.WriteLine("Preparing to erase PB content...");
                            // Waits three seconds on the calling thread before the erase starts.
                            System.Threading.Thread.Sleep(3000);
                            _coreLogic.EraseProgrammingBox(_portName);
                        }
                        else
                        {
                            Disconnect();
                        }
                    }
                    break;
                // Ends the run whether the erase succeeds or fails.
                case StateAction.EraseDevice:
                    {
                        if (error)
                        {
                            _errorCode = ErrorCodes.ErrorErasingPb;
                        }
                        else
                        {
                            Console.WriteLine("Lix file erased from PB");
                        }
                        Disconnect();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called on disconnect, it disposes CoreLogic and reports the exit code. For example,
        /// _errorCode 109 with transport code 5 exits with 5, and no error with transport code 0
        /// exits with 0.
        /// </summary>
        public void OnDisconnect(string portName)
        {
            _workspaceMock.Status("Disconnected");
            _workspaceMock.OnDisconnect();
            _coreLogic.Dispose();
            int errorCode = (byte)_errorCode;
            if (_transportErrorCode > 0)
            {
                errorCode = (int)_transportErrorCode;
            }
            _onExit(errorCode);
        }

        /// <summary>
        /// In the LoadLix state, a read failure ends the run with 107. A different package is
        /// uploaded, or uploaded and then programmed. A matching package is programmed directly, or
        /// the run ends when _noProg is set.
        /// </summary>
        public void CheckFinished(bool error)
        {
            if (_currentState == StateAction.LoadLix)
            {
                if (error)
                {
                    _errorCode = ErrorCodes.ErrorWhileReadingPB;
                    Disconnect();
                    return;
                }
                if (!_workspaceMock.IsSameLoaded)
                {
                    Console.WriteLine("Start uploading to PB: " + _lixFile);
                    // With noProg the package is uploaded without programming; the LoadToPB state
                    // then ends the run after upload, without erasing it.
                    if (_noProg)
                    {
                        _currentState = StateAction.LoadToPB;
                        _coreLogic.DownloadLixFile(_portName, _lixFile, false);
                    }
                    else
                    {
                        _currentState = StateAction.ProgramDevice;
                        _coreLogic.DownloadLixFileAndProgram(_portName, _lixFile, false);
                    }
                }
                else
                {
                    Console.WriteLine("Same file already loaded on PB");
                    if (!_noProg)
                    {
                        _currentState = StateAction.ProgramDevice;
                        _coreLogic.ProgramDevice(_portName, true);
                    }
                    else
                    {
                        Disconnect();
                    }
                }
            }
            else if (_currentState == StateAction.LoadToPB)
            {
                if (error)
                {
                    _errorCode = ErrorCodes.ErrorLoadLixToPB;
                    Disconnect();
                    return;
                }

                _currentState = StateAction.ProgramDevice;
                _coreLogic.ProgramDevice(_portName, true);
            }
        }

        /// <summary>
        /// The handler is removed first, so device changes after this point no longer reach
        /// OnDeviceChanged. The device is then disconnected through CoreLogic.
        /// </summary>
        private void Disconnect()
        {
            _deviceChangedMonitor.DeviceChangeDetected -= OnDeviceChanged;
            _deviceChangedMonitor.Stop();
            _deviceChangedMonitor.Dispose();

            _coreLogic.DisconnectDevice(_portName);
        }

        /// <summary>
        /// Asks the cloud service for a download URL and sorts the reply by type. A URL is returned
        /// as is. A platform selector asks the user for a hardware ID and repeats the request with
        /// it. A not-found or other error reply, an unexpected reply, or a selection cut off by end
        /// of input all give an empty string.
        /// </summary>
        private async Task<string> GetBlobFileLink(string authToken, string cloudKey,
            string vMaj, string vMin,
            bool isLatestReleased, int? hwId)
        {
            var linkRaw = string.Empty;

            var responce = PTGUI.Services.DownloadFileFromAzureService.GetDownloadUrlRequest(
                authToken, cloudKey,
                vMaj, vMin,
                isLatestReleased, hwId);

            if (responce is PTGUI.Services.UrlResponce url)
            {
                linkRaw = url.Url;
            }
            else if (responce is PTGUI.Services.SelectorResponce selector)
            {
                // The chosen ID replaces the one read from the device for the repeated request.
                hwId = HandlePlatformSelection(selector);

                if (hwId.HasValue)
                {
                    linkRaw = await GetBlobFileLink(authToken, cloudKey, vMaj, vMin,
                        isLatestReleased, hwId);
                }
            }
            else if (responce is PTGUI.Services.LixCloudErrorResponce err)
            {
                if (err.StatusCode == HttpStatusCode.NotFound)
                {
                    Console.WriteLine("Can't find a file in LCi cloud matching search criteria. Check your inputs, selected environment and access level.");
                    return linkRaw;
                }
                Console.WriteLine("Error occured while contacting LCi cloud.");
            }
            else
            {
                Console.WriteLine("Unexpecteed responce from the LCi cloud.");
            }
            return linkRaw;
        }

        /// <summary>
        /// Loops until the input parses to an int matching one listed HwId; null when the input
        /// ends first.
        /// </summary>
        private int? HandlePlatformSelection(PTGUI.Services.SelectorResponce selector)
        {
            int? hwid = null;

            Console.WriteLine("The software " + selector.SoftwareNumber + " supports next platforms:");
            foreach (var swVar in selector.Variations)
            {
                Console.WriteLine($"{swVar.HwId} - {swVar.HwIdDesc}");
            }

            while (!hwid.HasValue)
            {
                Console.Write("Select platform you want to use: ");
                var input = Console.ReadLine();
                if (input == null)
                {
                    break;
                }
                // int.TryParse accepts surrounding spaces, so with listed IDs 3 and 7, the input "
                // 7 " selects 7, while "5" or "x" prints "Invalid selection." and asks again.
                if (int.TryParse(input, out int selection) && selector.Variations.Any(t => t.HwId == selection))
                {
                    hwid = selection;
                }
                else
                {
                    Console.WriteLine("Invalid selection.");
                }
            }

            return hwid;
        }

        /// <summary>
        /// The steps of a run in their usual order, and the order the callbacks are interpreted in.
        /// </summary>
        enum StateAction
        {
            HwIdCheck,
            LoadLix,
            LoadToPB,
            ProgramDevice,
            EraseDevice
        }
    }
}
