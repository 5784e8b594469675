using Calvoro.PT.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Calvoro.PT.ConsoleApp.Services
{
    class WorkspaceMock : IWorkspace, ILixSettings, IFelixSettings
    {
        /// <summary>
        /// Null until OnLixHexFileLoaded stores the parsed package.
        /// </summary>
        LixFile _lixFile;
        /// <summary>
        /// Stays false until a committed-image comparison runs, so IsSameLoaded reports "different"
        /// before any check.
        /// </summary>
        bool _sameLixLoaded = false;

        public ObservableCollection<ILixSettingsEntry> TargetEntries { get; private set; }
        public ObservableCollection<ILixSettingsEntry> TargetEntriesCloud { get; private set; }
        public ObservableCollection<ILixSettingsEntry> ExpertTargetEntries { get; private set; }
        public ObservableCollection<IPreservationAreaModel> NonLixPreservationBlocks { get; private set; }
        public bool IncludeLinSection
        {
            get
            {
                // Always false, and LinNad and LinHwid always return null, so no LIN data is
                // supplied from this workspace.
                return false;
            }
        }
        public string LinNad => null;
        public string LinHwid => null;
        public FeLixInstrParser UploadedOnPb { get; set; }

        public bool IsSameLoaded => _sameLixLoaded;
        /// <summary>
        /// Null until the overload of OnReadHwIdFinished that takes a value sets it; ProgramService
        /// prints it and passes it to the cloud link request.
        /// </summary>
        public int? HardwareId { get; private set; } = null;

        public WorkspaceMock()
        {
            TargetEntries = new ObservableCollection<ILixSettingsEntry>();
            TargetEntriesCloud = new ObservableCollection<ILixSettingsEntry>();
            ExpertTargetEntries = new ObservableCollection<ILixSettingsEntry>();
            NonLixPreservationBlocks = new ObservableCollection<IPreservationAreaModel>();
        }
        public void SetExpertTabState(bool isEnabled)
        {

        }
        public void Status(string message)
        {
            Console.WriteLine(message);
        }

        public void OnCheckCommit(bool imageCommitted)
        {

        }

        /// <summary>
        /// Compares only the first target of the package with the first entry on the box:
        /// description, hardware id and data version must all match. Requires OnLixHexFileLoaded to
        /// have run first.
        /// </summary>
        public void OnCommittedImageInfoAvaliable(FeLixInstrParser felixInstrParser)
        {
            // Stored before the comparison, so UploadedOnPb holds the box content whatever the
            // result.
            UploadedOnPb = felixInstrParser;
            var targetFileDescription = _lixFile.Targets[0].FileDescription;
            var targetHWId = _lixFile.Targets[0].HwId;
            var targetHWVersion = _lixFile.Targets[0].HwDataVersion;

            var loadedFileDescription = felixInstrParser.Entries[0].FileInfo;
            var loadedHWID = felixInstrParser.Entries[0].HardwareId;
            var loadedHWVersion = felixInstrParser.Entries[0].HardwareDataVersion;

            // For example, the same description and hardware id with a different data version
            // gives false, and ProgramService then uploads the package again.
            _sameLixLoaded = (targetFileDescription == loadedFileDescription &&
            targetHWId == loadedHWID &&
            targetHWVersion == loadedHWVersion);
        }

        public void OnProgrammingFinished()
        {

        }

        public void OnImageDownloadFinished()
        {

        }

        public void OnLixHexFileLoaded(LixFile lixFile)
        {
            _lixFile = lixFile;
        }

        public void OnCompareImageFinished()
        {
        }

        public void OnEraseFinished()
        {
        }

        public void OnCheckDeviceTypeFinished()
        {
        }

        public void OnReadHwIdFinished()
        {
        }

        /// <summary>
        /// Only this overload records the id; the overload without a parameter leaves HardwareId
        /// unchanged.
        /// </summary>
        public void OnReadHwIdFinished(int? hwId)
        {
            HardwareId = hwId;
        }

        public void OnUploadFlashFinished()
        {
        }

        public void ClearFileSelection()
        {

        }

        public void OnClosing()
        {

        }

        public void OnDisconnect()
        {

        }
        /// <summary>
        /// Clears every entry's lists before clearing the collections themselves.
        /// </summary>
        public void ResetSettings()
        {
            foreach (var entry in TargetEntries)
            {
                entry.OverwriteRecords.Clear();
                entry.PreservationBlocks.Clear();
                entry.ExternalFileNames.Clear();
                entry.ReadAreas.Clear();
            }
            foreach (var entry in TargetEntriesCloud)
            {
                entry.OverwriteRecords.Clear();
                entry.PreservationBlocks.Clear();
                entry.ExternalFileNames.Clear();
                entry.ReadAreas.Clear();
            }
            foreach (var entry in ExpertTargetEntries)
            {
                entry.OverwriteRecords.Clear();
                entry.PreservationBlocks.Clear();
                entry.ExternalFileNames.Clear();
                entry.ReadAreas.Clear();
            }

            // The collections are cleared only after their entries' lists, because the loops above
            // enumerate them.
            NonLixPreservationBlocks.Clear();
            ExpertTargetEntries.Clear();
            TargetEntries.Clear();
            TargetEntriesCloud.Clear();
        }

        public void AddTarget(ILixSettingsEntry newTarget, bool isExpert)
        {
            if (isExpert)
            {
                // Expert targets only have preservation editing turned off. Regular and cloud
                // targets call PreservationEnabled(false) instead.
                newTarget.IsPreservationEditEnabled = false;
                ExpertTargetEntries.Add(newTarget);
            }
            else
            {
                newTarget.PreservationEnabled(false);
                TargetEntries.Add(newTarget);
            }
        }

        public void AddTargetCloud(ILixSettingsEntry newTarget)
        {
            newTarget.PreservationEnabled(false);
            TargetEntriesCloud.Add(newTarget);
        }

        public IEnumerable<KeyValuePair<string, string>> PreservationBlocks()
        {
            // Returns null rather than an empty sequence.
            return null;
        }

    }
}
