using System.Collections.Generic;
using System.Windows;

namespace Calvoro.PT.GUI
{
    /// <summary>
    /// Routed event arguments that carry the port a connection event is about.
    /// </summary>
    public class ConnectionEventArgs : RoutedEventArgs
    {
        public string PortName { get; private set; }

        public ConnectionEventArgs(RoutedEvent routedEvent, string portName) : base(routedEvent)
        {
            PortName = portName;
        }
    }

    /// <summary>
    /// Carries the whole list of ports found, not only the ones that changed.
    /// </summary>
    public class DeviceListUpdatedEventArgs : RoutedEventArgs
    {
        public IEnumerable<string> Ports { get; private set; }

        public DeviceListUpdatedEventArgs(RoutedEvent routedEvent, IEnumerable<string> ports) : base(routedEvent)
        {
            Ports = ports;
        }
    }
}
