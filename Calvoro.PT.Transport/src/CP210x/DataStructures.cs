/*
 * Plain data types for the native CP210x calls: a per-device record that EnumerateDevices fills
 * through three 128-character buffers, the return codes those calls yield, the flags that choose
 * which string CP210x_GetProductString returns, and single-bit masks for four GPIO pins.
 */
using System;
using System.Text;

namespace Calvoro.PT.Transport.CP210x
{
    internal struct DeviceInfo
    {
        public UInt32 id;
        public StringBuilder productString;
        public StringBuilder deviceSerialNumber;
        public StringBuilder deviceProductString;
    }

    internal enum ReturnCodes
    {
        CP210x_SUCCESS = 0,
        CP210x_DEVICE_NOT_FOUND = 0xFF,
        CP210x_INVALID_HANDLE = 1,
        CP210x_INVALID_PARAMETER = 2,
        CP210x_DEVICE_IO_FAILED = 3,
        CP210x_FUNCTION_NOT_SUPPORTED = 4,
        CP210x_GLOBAL_DATA_ERROR = 5,
        CP210x_FILE_ERROR = 6,
        CP210x_COMMAND_FAILED = 8,
        CP210x_INVALID_ACCESS_TYPE = 9
    }

    internal enum GetProductStringFlags
    {
        CP210x_RETURN_SERIAL_NUMBER = 0x03,
        CP210x_RETURN_DESCRIPTION = 0x01,
        CP210x_RETURN_FULL_PATH = 0x02
    }

    internal enum Pins
    {
        /// <summary>
        /// Each pin is one bit, so SetInputPin can use a member both as the write mask and to test
        /// the readback with readVal &amp; pin.
        /// </summary>
        GPIO_0 = 0x0001,
        GPIO_1 = 0x0002,
        GPIO_2 = 0x0004,
        GPIO_3 = 0x0008
    }
}
