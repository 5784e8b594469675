using System.Threading.Tasks;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to control the different workspaces in the GUI
    /// </summary>
    public interface IWorkspaceManager
    {
        /// <summary>
        /// Major version of the GUI.
        /// </summary>
        int GuiVersionMajor { get; }

        /// <summary>
        /// Minor version of the GUI.
        /// </summary>
        int GuiVersionMinor { get; }

        /// <summary>
        /// Gets the progress callback interface.
        /// </summary>
        /// <param name="portName">Name of the port</param>
        /// <returns>Reference to the interface associated with the supplied port name</returns>
        IProgressCallback GetProgressCallbackInterface(string portName);

        /// <summary>
        /// Gets the user interaction interface.
        /// </summary>
        /// <param name="portName">Name of the port</param>
        /// <returns>Reference to the interface associated with the supplied port name</returns>
        IUserInteraction GetUserInteractionInterface(string portName);

        /// <summary>
        /// Gets the workspace.
        /// </summary>
        /// <param name="portName">Name of the port</param>
        /// <returns>Reference to the interface associated with the supplied port name</returns>
        IWorkspace GetWorkspace(string portName);

        /// <summary>
        /// Gets the LIX settings interface.
        /// </summary>
        /// <param name="portName">Name of the port</param>
        /// <returns>Reference to the interface associated with the supplied port name</returns>
        ILixSettings GetLixSettingsInterface(string portName);

        /// <summary>
        /// Gets the felix settings interface.
        /// </summary>
        /// <param name="portName">Name of the port</param>
        /// <returns>Reference to the interface associated with the supplied port name</returns>
        IFelixSettings GetFelixSettingsInterface(string portName);

        /// <summary>
        /// Reports the result of an operation 
        /// </summary>
        /// <param name="error">Has the operation ended in an error (true) or not (false).</param>
        /// <param name="transportErrorCode">Detailed error code if error (0 otherwise).</param>
        void OnOperationFinished(bool error, uint transportErrorCode = 0);

        /// <summary>
        /// Reports the establishment of a connection
        /// </summary>
        /// <param name="portName">Port name.</param>
        Task ConnectionEstablished(string portName);

        /// <summary>
        /// Reports that the LIX file is loaded from disk
        /// </summary>
        /// <param name="isError">if true, then an error occurred during loading.</param>
        void LixFileLoaded(bool isError);

        /// <summary>
        /// Indicates that checks are finished
        /// </summary>
        /// <param name="isError">if true, then an error occurred performing the check</param>
        void CheckFinished(bool isError);

        /// <summary>
        /// Reports that a device was disconnected.
        /// </summary>
        /// <param name="portName">Name of port that was disconnected.</param>
        void OnDisconnect(string portName);
    }
}
