/*
 * Routed event data for a firmware download: the port goes to the base arguments, while the device
 * type and file path stay fixed after construction.
 */
using System.Windows;

namespace Calvoro.PT.GUI
{
    public class DownloadFirmwareEventArgs : WorkspaceControlEventArgs
    {
        public int DeviceType { get; private set; }
        public string FileToDownload { get; private set; }

        public DownloadFirmwareEventArgs(RoutedEvent routedEvent, string port, int deviceType, string fileName)
            : base(routedEvent, port)
        {
            DeviceType = deviceType;
            FileToDownload = fileName;
        }
    }
}
