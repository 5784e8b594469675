using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calvoro.PT.Core;

namespace Calvoro.PT.GUI
{
    /// <summary>
    /// The list of boxes, the fast mode switch and the connect button. Core calls reach it from
    /// worker threads, so each runs on the dispatcher, where the routed events are raised.
    /// </summary>
    public partial class ConnectionStatusControl : UserControl, IConnectionStatusUpdate
    {
        public static readonly RoutedEvent ConnectDeviceEvent = EventManager.RegisterRoutedEvent("ConnectDevice", RoutingStrategy.Bubble, typeof(ConnectionEventHandler), typeof(ConnectionStatusControl));
        public static readonly RoutedEvent DisconnectDeviceEvent = EventManager.RegisterRoutedEvent("DisconnectDevice", RoutingStrategy.Bubble, typeof(ConnectionEventHandler), typeof(ConnectionStatusControl));
        public static readonly RoutedEvent DevicesListUpdatedEvent = EventManager.RegisterRoutedEvent("DevicesListUpdated", RoutingStrategy.Bubble, typeof(DeviceListUpdatedEventHandler), typeof(ConnectionStatusControl));
        public static readonly RoutedEvent DeviceSelectedEvent = EventManager.RegisterRoutedEvent("DeviceSelected", RoutingStrategy.Bubble, typeof(ConnectionEventHandler), typeof(ConnectionStatusControl));
        public static readonly RoutedEvent DeviceUnselectedEvent = EventManager.RegisterRoutedEvent("DeviceUnselected", RoutingStrategy.Bubble, typeof(ConnectionEventHandler), typeof(ConnectionStatusControl));
        public static readonly RoutedEvent ConnectedEvent = EventManager.RegisterRoutedEvent("Connected", RoutingStrategy.Bubble, typeof(ConnectionEventHandler), typeof(ConnectionStatusControl));
        public static readonly RoutedEvent DisconnectedEvent = EventManager.RegisterRoutedEvent("Disconnected", RoutingStrategy.Bubble, typeof(ConnectionEventHandler), typeof(ConnectionStatusControl));

        /// <summary>
        /// Connected ports and the firmware version each reported.
        /// </summary>
        private readonly Dictionary<string, string> connectedPorts_ = new Dictionary<string, string>();
        private bool isFastMode_;
        private bool buttonEnabled_ = true;
        /// <summary>
        /// Set while the list is replaced, so the selection changes it makes raise no events.
        /// </summary>
        private bool updatingList_;

        /// <summary>
        /// Kept in a field, as worker threads read it too.
        /// </summary>
        public bool IsFastMode => isFastMode_;

        public ConnectionStatusControl()
        {
            InitializeComponent();
            fastModeCheckBox.IsChecked = AppConfigHelper.GetBoolValueSetting("IsFastMode", true);
        }

        private string SelectedPort => devicesComboBox.SelectedItem as string;

        /// <summary>
        /// A selected port that is gone is unselected first, while the window still has its
        /// workspace; then the window gets the new list, then the box shows it.
        /// </summary>
        public void UpdateDeviceList(IEnumerable<string> devices)
        {
            DoAction(() =>
            {
                var ports = devices.ToList();
                string selected = SelectedPort;
                if (selected != null && !ports.Contains(selected))
                {
                    RaiseEvent(new ConnectionEventArgs(DeviceUnselectedEvent, selected));
                    selected = null;
                }
                foreach (var port in connectedPorts_.Keys.Except(ports).ToList())
                {
                    connectedPorts_.Remove(port);
                }

                RaiseEvent(new DeviceListUpdatedEventArgs(DevicesListUpdatedEvent, ports));

                updatingList_ = true;
                devicesComboBox.ItemsSource = ports;
                devicesComboBox.SelectedItem = selected;
                updatingList_ = false;
                UpdateState();
            });
        }

        public void OnDeviceConnected(string port, string version)
        {
            DoAction(() =>
            {
                connectedPorts_[port] = version;
                UpdateState();
                RaiseEvent(new ConnectionEventArgs(ConnectedEvent, port));
            });
        }

        public void OnDeviceDisconnected(string port)
        {
            DoAction(() =>
            {
                connectedPorts_.Remove(port);
                UpdateState();
                RaiseEvent(new ConnectionEventArgs(DisconnectedEvent, port));
            });
        }

        /// <summary>
        /// Keeps a selection the user made; selects the first box only when none is selected.
        /// </summary>
        public void SelectFirstDevice()
        {
            DoAction(() =>
            {
                if (devicesComboBox.SelectedIndex < 0 && devicesComboBox.Items.Count > 0)
                {
                    devicesComboBox.SelectedIndex = 0;
                }
            });
        }

        /// <summary>
        /// Disabled while an operation runs, so the box is not disconnected in the middle of it.
        /// </summary>
        public void IsConnectionButtonEnabled(bool enabled)
        {
            DoAction(() =>
            {
                buttonEnabled_ = enabled;
                UpdateState();
            });
        }

        public void ForceIsConnectionButtonEnabled(bool enabled)
        {
            IsConnectionButtonEnabled(enabled);
        }

        private void UpdateState()
        {
            string port = SelectedPort;
            bool connected = port != null && connectedPorts_.ContainsKey(port);
            connectButton.Content = connected ? "Disconnect" : "Connect";
            connectButton.IsEnabled = buttonEnabled_ && port != null;
            // The speed can be changed only while no box is connected.
            fastModeCheckBox.IsEnabled = connectedPorts_.Count == 0;
            stateLabel.Content = connected ? "Connected, FW " + connectedPorts_[port] : "Not connected";
        }

        private void DevicesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updatingList_)
            {
                return;
            }
            foreach (string port in e.RemovedItems)
            {
                RaiseEvent(new ConnectionEventArgs(DeviceUnselectedEvent, port));
            }
            foreach (string port in e.AddedItems)
            {
                RaiseEvent(new ConnectionEventArgs(DeviceSelectedEvent, port));
            }
            UpdateState();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            string port = SelectedPort;
            if (port != null)
            {
                RaiseEvent(new ConnectionEventArgs(connectedPorts_.ContainsKey(port) ? DisconnectDeviceEvent : ConnectDeviceEvent, port));
            }
        }

        private void FastModeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            isFastMode_ = fastModeCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Runs at once on the UI thread and waits there when called from another thread.
        /// </summary>
        private void DoAction(Action action)
        {
            Dispatcher.Invoke(action);
        }
    }
}
