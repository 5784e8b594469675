/*
 * Routed-event arguments that carry the device port of the workspace raising the event; the
 * derived type adds the file to download and whether the request came from the expert tab.
 */
using System.Windows;

namespace Calvoro.PT.GUI
{
    public class WorkspaceControlEventArgs : RoutedEventArgs
    {
        public string Port { get; private set; }

        public WorkspaceControlEventArgs(RoutedEvent routedEvent, string port) : base(routedEvent)
        {
            Port = port;
        }
    }

    public class DownloadLixFileEventArgs : WorkspaceControlEventArgs
    {
        public string FileToDownload { get; private set; }
        public bool IsFromExpertTab { get; private set; }

        public DownloadLixFileEventArgs(RoutedEvent routedEvent, string port, string fileName, bool fromExpert) : base(routedEvent, port)
        {
            FileToDownload = fileName;
            IsFromExpertTab = fromExpert;
        }
    }
}
