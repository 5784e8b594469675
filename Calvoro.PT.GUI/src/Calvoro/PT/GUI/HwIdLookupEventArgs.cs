/*
 * Routed event data for a hardware ID lookup, with a flag saying whether the lookup goes to the
 * cloud.
 */
using System.Windows;

namespace Calvoro.PT.GUI
{
    public class HwIdLookupEventArgs : WorkspaceControlEventArgs
    {
        public bool FromCloud { get; init; }

        public HwIdLookupEventArgs(RoutedEvent routedEvent, string port, bool isFromCloud)
            : base(routedEvent, port)
        {
            FromCloud = isFromCloud;
        }
    }
}
