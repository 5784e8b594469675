/*
 * Stands in for the GUI's connection panel. It stores the device list and the button state and
 * ignores the connect, disconnect and select callbacks.
 */
using Calvoro.PT.Core;
using System.Collections.Generic;

namespace Calvoro.PT.ConsoleApp.Services
{
    /// <summary>
    /// The console has no connection panel: the device list and the connect button state are only
    /// kept.
    /// </summary>
    class ConnectionStatusMock : IConnectionStatusUpdate
    {
        public bool IsConnectionButtonEnabled { get; private set; }
        /// <summary>
        /// Starts as an empty list, so Devices can be enumerated before UpdateDeviceList is first
        /// called.
        /// </summary>
        public IEnumerable<string> Devices { get; private set; } = new List<string>();

        public ConnectionStatusMock(bool isConnectionButtonEnabled)
        {
            IsConnectionButtonEnabled = isConnectionButtonEnabled;
        }

        public void UpdateDeviceList(IEnumerable<string> devices)
        {
            Devices = devices;
        }

        /// <summary>
        /// Connection events have no effect here; only the stored list and button state can be
        /// observed.
        /// </summary>
        public void OnDeviceConnected(string port, string version)
        {
        }

        public void OnDeviceDisconnected(string port)
        {
        }

        public void SelectFirstDevice()
        {
        }

        public void ForceIsConnectionButtonEnabled(bool enabled)
        {
            IsConnectionButtonEnabled = enabled;
        }
    }
}
