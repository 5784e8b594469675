using System.Collections.ObjectModel;
using System.Linq;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Per-target settings taken from the lix file, the cloud service and the expert instructions
    /// file, kept as separate observable lists.
    /// </summary>
    public interface ILixSettings
    {
        /// <summary>
        /// Resets the preservation parameters for current target
        /// </summary>
        void ResetSettings();

        /// <summary>
        /// Retrieves the target specific settings based on the target name within the lix file
        /// </summary>
        ObservableCollection<ILixSettingsEntry> TargetEntries { get; }
        
        /// <summary>
        /// Retrieves the entries from the cloud service
        /// </summary>
        ObservableCollection<ILixSettingsEntry> TargetEntriesCloud { get; }

        /// <summary>
        /// Retrieves the Expert target specific settings based on the target name within the .feLix instructions file
        /// </summary>
        ObservableCollection<ILixSettingsEntry> ExpertTargetEntries { get; }

        /// <summary>
        /// Retrieves a parser to the .feLix file which represents the uploaded flash
        /// </summary>
        public FeLixInstrParser UploadedOnPb { get; }
        /// <summary>
        /// Add an entry to the list of existing targets;
        /// </summary>
        /// <param name="newTarget">The target to add</param>
        void AddTarget(ILixSettingsEntry newTarget, bool isExpert = false);

        /// <summary>
        /// Adds the target received from the cloud service
        /// </summary>
        /// <param name="newTarget"> the lix entry</param>
        void AddTargetCloud(ILixSettingsEntry newTarget);
    }
}
