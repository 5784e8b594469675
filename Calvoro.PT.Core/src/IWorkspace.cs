using System;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Functionality available for workspace
    /// </summary>
    public interface IWorkspace
    {
        /// <summary>
        /// Method to set the status in the statusbar.
        /// </summary>
        /// <param name="message">message to be displayed in the statusbar</param>
        void Status(String message);

        /// <summary>
        /// Called when the EEPROM is checked
        /// </summary>
        /// <param name="imageCommitted">True if the image is committed</param>
        void OnCheckCommit(bool imageCommitted);

        /// <summary>
        /// Called when the committed image info has been successfully retrieved.
        /// </summary>
        /// <param name="felixInstrParser">an instance of the felixInstrParser with the desired data.</param>
        void OnCommittedImageInfoAvaliable(FeLixInstrParser felixInstrParser);

        /// <summary>
        /// Called when the programming is finished
        /// </summary>
        void OnProgrammingFinished();

        /// <summary>
        /// Called when the download of the image is finished
        /// </summary>
        void OnImageDownloadFinished();

        /// <summary>
        /// Called when the document to be programmed is finished
        /// </summary>
        /// <param name="lixFile">An instance of the LIX file calling the method, with the desired data.</param>
        void OnLixHexFileLoaded(LixFile lixFile);

        /// <summary>
        /// Called when the hex file is compared to the UP/DB
        /// </summary>
        void OnCompareImageFinished();

        /// <summary>
        /// Called when erasing is finished
        /// </summary>
        void OnEraseFinished();

        /// <summary>
        /// Called when the check of device type is finished
        /// </summary>
        void OnCheckDeviceTypeFinished();

        /// <summary>
        /// Called when forced to redo the HardwareId reading
        /// </summary>
        void OnReadHwIdFinished();

        /// <summary>
        /// Called when the HardwareId reading finishes.
        /// </summary>
        /// <param name="hwId">the hardwareId if it is read. Null if no hwId was read.</param>
        void OnReadHwIdFinished(Nullable<int> hwId);

        /// <summary>
        /// Called when finishing a flash upload  
        /// </summary>
        void OnUploadFlashFinished();

        /// <summary>
        /// Clear the file selection if a reset was performed.
        /// </summary>
        void ClearFileSelection();

        /// <summary>
        /// Method to enable/disable the expert tab.
        /// </summary>
        /// <param name="isEnabled">True will enable it.</param>
        void SetExpertTabState(bool isEnabled);

        /// <summary>
        /// Called when the workspace is closing.
        /// </summary>
        void OnClosing();

        /// <summary>
        /// Called when the device is disconnected.
        /// </summary>
        void OnDisconnect();
    }
}
