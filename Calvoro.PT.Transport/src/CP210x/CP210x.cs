/*
 * Holds a serial port's index, serial number and product text, plus an exception type that carries
 * the driver's numeric error code alongside its message.
 */
using System;


namespace Calvoro.PT.Transport.CP210x
{
    public struct PortInfo
    {
        public UInt32 DeviceIndex { get; set; }
        public string? SerialNumber { get; set; }
        public string? ProductString { get; set; }
    }

    public class DriverException : Exception
    {
        public readonly UInt32 errorCode;
        public DriverException(UInt32 errorCode, string message) : base(message)
        {
            this.errorCode = errorCode;
        }
    }
}
