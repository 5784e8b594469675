/*
 * Holds one target's editable settings, loaded from a package or read back from the PB.
 * UpdateLixFileInfo sets the descriptive fields, and the setters fill the collections.
 * GetPreservationBlocks and GetConfData give what is actually sent. The collections are get-only
 * and observable, so replacing their contents clears and refills the same instance, and anything
 * bound to them sees the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using static Calvoro.PT.Core.LixFile;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// The settings of one target, as loaded from a package or read back from the PB.
    /// </summary>
    public class LixSettingsEntry : ILixSettingsEntry
    {
        public string FileInfo { get; private set; }
        public string DeviceInfo { get; private set; }
        public string BootloaderInfo { get; private set; }
        public string ExternalFlashInfo { get; set; }
        public string TargetName { get; private set; }
        /// <summary>
        /// Derived on each read. UpdateExternalFileInfo, or setting ExternalFlashInfo directly,
        /// switches it: empty or null means false.
        /// </summary>
        public bool IsExtendedFlash => !string.IsNullOrEmpty(ExternalFlashInfo);
        public string BleFileName { get; private set; }
        public uint? HardwareId { get; private set; }
        public uint? HardwareDataVersion { get; private set; }
        public bool IsPreservationEnabled { get; set; }
        public bool IsPreservationEditEnabled { get; set; } = true;
        public bool IsExternalFileSelectable { get; set; }
        public bool ExtendedFlashPreservationFilterEnabled { get; set; } = true;
        public string Vect { get; set; }
        public string Stat { get; set; }
        public string Ucfg1 { get; set; }
        public string Ucfg2 { get; set; }
        public bool ConfigDataEnabled { get; set; }

        /// <summary>
        /// These instances are never replaced; only their contents change.
        /// </summary>
        public ObservableCollection<OverwriteRecord> OverwriteRecords { get; } = new ObservableCollection<OverwriteRecord>();
        public ObservableCollection<IPreservationAreaModel> PreservationBlocks { get; } = new ObservableCollection<IPreservationAreaModel>();
        public ObservableCollection<string> ExternalFileNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<KeyValuePair<String, String>> ReadAreas { get; } = new ObservableCollection<KeyValuePair<String, String>>();

        public void UpdateLixFileInfo(string targetName, string fileInfo, string deviceInfo, string bootloaderInfo, string bleFileName, uint? hwId, uint? hwDataV)
        {
            TargetName = targetName;
            FileInfo = fileInfo;
            DeviceInfo = deviceInfo;
            BootloaderInfo = bootloaderInfo;
            BleFileName = bleFileName;
            HardwareId = hwId;
            HardwareDataVersion = hwDataV;
        }

        public void AddPreservationBlock(string addr, string len)
        {
            PreservationBlocks.Add(new PreservationAreaModel(addr, len));
        }

        public void SetPreservationBlocks(ObservableCollection<IPreservationAreaModel> preservationAreas)
        {
            // The list is copied first, so passing PreservationBlocks itself does not leave it
            // empty after Clear.
            var areas = preservationAreas.ToList();
            PreservationBlocks.Clear();
            foreach (var area in areas)
            {
                PreservationBlocks.Add(area);
            }
        }

        public void PreservationEnabled(bool enabled)
        {
            IsPreservationEnabled = enabled;
        }

        /// <summary>
        /// The areas whose PreservationAreaConsideration is set (all, unless the GUI cleared it).
        /// </summary>
        public IEnumerable<KeyValuePair<String, String>> GetPreservationBlocks()
        {
            // Lazy: the filter runs on each enumeration, so later toggles of
            // PreservationAreaConsideration are reflected. Address and Length pass through as
            // unchecked hex text.
            return PreservationBlocks
                .Where(area => area.PreservationAreaConsideration)
                .Select(area => new KeyValuePair<string, string>(area.Address, area.Length));
        }

        public void SetOverwriteRecords(IEnumerable<OverwriteRecord> overwriteRecords)
        {
            // Everything is validated before Clear. A record with empty Data or Repeat 0 throws
            // and leaves the current records in place. The copy also protects against passing
            // OverwriteRecords itself.
            var records = overwriteRecords.ToList();
            if (records.Any(r => string.IsNullOrEmpty(r.Data) || r.Repeat < 1))
            {
                throw new InvalidDataException("An overwrite record has no data or no repeat count.");
            }
            OverwriteRecords.Clear();
            foreach (var record in records)
            {
                OverwriteRecords.Add(record);
            }
        }

        /// <summary>
        /// ExternalFlashInfo becomes the first file name (null when there is none).
        /// </summary>
        public void UpdateExternalFileInfo(List<string> fileNames, bool selectable = true)
        {
            ExternalFileNames.Clear();
            foreach (var name in fileNames)
            {
                ExternalFileNames.Add(name);
            }
            // An empty list gives null here, so IsExtendedFlash becomes false.
            ExternalFlashInfo = fileNames.FirstOrDefault();
            IsExternalFileSelectable = selectable;
        }

        public void SetConfValues(LixConfData confData)
        {
            // confData must not be null. ConfigDataEnabled is left unchanged, so the values are
            // sent only once it is switched on.
            Vect = confData.Vect;
            Stat = confData.Stat;
            Ucfg1 = confData.Ucfg1;
            Ucfg2 = confData.Ucfg2;
        }

        /// <summary>
        /// Null while ConfigDataEnabled is off, so no configuration data is sent.
        /// </summary>
        public LixConfData GetConfData()
        {
            if (!ConfigDataEnabled)
            {
                return null;
            }
            // A fresh object on each call, so later edits to these properties do not alter one
            // already returned.
            return new LixConfData { Vect = Vect, Stat = Stat, Ucfg1 = Ucfg1, Ucfg2 = Ucfg2 };
        }
    }
}
