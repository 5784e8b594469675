/*
 * Defines the handler signature that receives a connection flag and a device count.
 */
namespace Calvoro.PT.Core
{
    public delegate void DeviceChangeDetectedEventHandler(bool connected, uint numDevices);
}
