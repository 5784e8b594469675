using static Calvoro.PT.Core.LixFile;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface for settings entries in Lix file
    /// </summary>
    public interface ILixSettingsEntry
    {
        /// <summary>
        /// Replaces the info segments of the entry; hwId and hwDataV may be null when the file
        /// gives no hardware id or data version.
        /// </summary>
        void UpdateLixFileInfo(string targetName, string fileInfo, string deviceInfo, string bootloaderInfo, string bleFileName, uint? hwId,
            uint? hwDataV);
        /// <summary>
        /// Address and length are kept as strings, matching the { addr, len } pairs returned by
        /// GetPreservationBlocks.
        /// </summary>
        void AddPreservationBlock(string addr, string len);
        /// <summary>
        /// Replaces the preservation areas with the supplied collection of area models.
        /// </summary>
        void SetPreservationBlocks(ObservableCollection<IPreservationAreaModel> preservationAreas);
        /// <summary>
        /// Switches preservation on or off for this entry, as reported by IsPreservationEnabled.
        /// </summary>
        void PreservationEnabled(bool enabled);
        /// <summary>
        /// Yields preservation areas as { addr, len } string pairs, in the same format as
        /// IFelixSettings.PreservationBlocks.
        /// </summary>
        IEnumerable<KeyValuePair<String, String>> GetPreservationBlocks();

        /// <summary>
        /// Sets the overwrite records for an entry.
        /// </summary>
        /// <param name="overwriteRecords">The overwrite records to add.</param>
        /// <exception cref="InvalidDataException">The data read from the file is insufficient</exception>
        void SetOverwriteRecords(IEnumerable<OverwriteRecord> overwriteRecords);

        /// <summary>
        /// Gets the FileInfo segment
        /// </summary>
        string FileInfo { get; }

        /// <summary>
        /// Gets the DeviceInfo segment
        /// </summary>
        string DeviceInfo { get; }

        /// <summary>
        /// Gets the BootloaderInfo segment
        /// </summary>
        string BootloaderInfo { get; }

        /// <summary>
        /// Gets info of files associated with entry - used for extended flash
        /// </summary>
        string ExternalFlashInfo { get; }

        /// <summary>
        /// Gets the target name of the entry
        /// </summary>
        string TargetName { get; }

        /// <summary>
        /// Indicates if the entry is an extended flash entry (is identified by having an "external flash info")
        /// </summary>
        bool IsExtendedFlash { get; }

        /// <summary>
        /// Gets the filename for FW storige on BLE chip
        /// </summary>
        string BleFileName { get; }

        /// <summary>
        /// Gets the hardware Id
        /// </summary>
        uint? HardwareId { get; }

        /// <summary>
        /// Gets the hardware data version
        /// </summary>
        uint? HardwareDataVersion { get; }

        /// <summary>
        /// Indicates if preservation is enabled for the entry or not
        /// </summary>
        bool IsPreservationEnabled { get; }

        /// <summary>
        /// Enables the state of preservation editing
        /// </summary>
        bool IsPreservationEditEnabled { get; set; }

        /// <summary>
        /// Indicates if there are external files that can be selected for uploading to UP
        /// </summary>
        bool IsExternalFileSelectable { get; set; }

        /// <summary>
        /// indicates if filtering of preservation blocks should be overwritten
        /// </summary>
        bool ExtendedFlashPreservationFilterEnabled { get; }

        /// <summary>
        /// Gets or sets the value of the VECT field
        /// </summary>
        string Vect { get; set; }

        /// <summary>
        /// Gets or sets the value of the STAT field
        /// </summary>
        string Stat { get; set; }

        /// <summary>
        /// Gets or Sets the value of the UCFG1 field
        /// </summary>
        string Ucfg1 { get; set; }

        /// <summary>
        /// Gets or Sets the value of the UCFG2 field
        /// </summary>
        string Ucfg2 { get; set; }

        /// <summary>
        /// Indicates if these should be loaded
        /// </summary>
        bool ConfigDataEnabled { get; set; }

        /// <summary>
        /// Sets the external file names used for extended flash and whether they can be selected
        /// for upload.
        /// </summary>
        void UpdateExternalFileInfo(List<string> fileNames, bool selectable = true);

        /// <summary>
        /// Applies the VECT, STAT and UCFG configuration values from the lix configuration data.
        /// </summary>
        void SetConfValues(LixConfData confData);

        /// <summary>
        /// Returns the configuration values as lix configuration data, the counterpart of
        /// SetConfValues.
        /// </summary>
        LixConfData GetConfData();

        /// <summary>
        /// Gets the list of overwrite records
        /// </summary>
        ObservableCollection<LixFile.OverwriteRecord> OverwriteRecords { get; }

        /// <summary>
        /// Gets the list of preservation blocks for that entry
        /// </summary>
        ObservableCollection<IPreservationAreaModel> PreservationBlocks { get; }

        /// <summary>
        /// Gets the list of the file names of external files used for uploading to extended flash
        /// </summary>
        ObservableCollection<string> ExternalFileNames { get; }

        /// <summary>
        /// Gets the list of data to be read from the device after upload if confirmation is requested.
        /// </summary>
        ObservableCollection<KeyValuePair<String, String>> ReadAreas { get; }
    }
}
