using System.Collections.Generic;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to update the connection status GUI
    /// </summary>
    public interface IConnectionStatusUpdate
    {
        /// <summary>
        /// Method to initially to fill in the available items.
        /// </summary>
        /// <param name="devices">The devices found</param>
        void UpdateDeviceList(IEnumerable<string> devices);

        /// <summary>
        /// Establishes connection of the device
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="version">The version.</param>
        void OnDeviceConnected(string port, string version);

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        /// <param name="port">The port.</param>
        void OnDeviceDisconnected(string port);

        /// <summary>
        /// Method to select the first item in the ComboBox.
        /// </summary>
        void SelectFirstDevice();

        /// <summary>
        /// Used to overrule the enabling/disabling of the Connect button.
        /// </summary>
        /// <param name="enabled">Connect button enabled.</param>
        void ForceIsConnectionButtonEnabled(bool enabled);
    }
}
