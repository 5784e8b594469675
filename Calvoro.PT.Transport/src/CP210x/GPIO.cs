/*
 * Drives a device's GPIO latch pins in timed sequences to switch it into or out of programming
 * mode. SetProgrammingMode reopens the device through NativeDeviceSession using the DeviceIndex
 * stored in PortInfo. Each pin change goes through SetInputPin, which writes one latch bit and
 * reads it back to confirm it. A failed readback does not stop the sequence; it only makes the
 * final result false.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using System.Reflection;

namespace Calvoro.PT.Transport.CP210x
{
    public sealed class GPIO
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string manufactureDllName = "CP210xManufacturing.dll";
        private const string runtimeDllName = "CP210xRuntime.dll";
        [DllImport(manufactureDllName, EntryPoint = "CP210x_SetProductString")]
        private static extern ReturnCodes CP210x_SetProductString(IntPtr handle, StringBuilder lpProduct, UInt32 bLength, Boolean bConvertToUnicode);

        [DllImport(runtimeDllName, EntryPoint = "CP210xRT_WriteLatch")]
        private static extern int CP210xRT_WriteLatch(IntPtr device, UInt32 dwMask, UInt32 dwLatch);

        [DllImport(runtimeDllName, EntryPoint = "CP210xRT_ReadLatch")]
        private static extern int CP210xRT_ReadLatch(IntPtr device, out UInt16 lpbLatch);

        /// <summary>
        /// Returns false at once if the session got no handle; otherwise it returns true only if
        /// every pin readback matched.
        /// </summary>
        public static bool SetProgrammingMode(bool programmingMode, PortInfo portInfo)
        {
            log.Info(String.Format("Setting programming mode on {0}:{1}-{2} device to {3}", portInfo.DeviceIndex, portInfo.SerialNumber, portInfo.ProductString, programmingMode.ToString()));
            using (NativeDeviceSession device = new NativeDeviceSession(portInfo.DeviceIndex))
            {
                bool retval = true;
                if (device.Handle == IntPtr.Zero)
                {
                    return false;
                }
                if (programmingMode)
                {
                    StringBuilder productString = new StringBuilder();
                    productString.Append(portInfo.ProductString);
                    // The product string from PortInfo is written back before the pins are
                    // toggled, with a length one more than the text; this call's return code does
                    // not affect the result.
                    CP210x_SetProductString(device.Handle, productString, (uint)(productString.Length + 1), true);

                    // Entering: GPIO_1 high, GPIO_0 low, GPIO_1 low, GPIO_1 high, GPIO_0 high,
                    // with 100 ms after each step; reordering these steps changes the edges the
                    // device sees.
                    if (!SetInputPin(device.Handle, Pins.GPIO_1, true))
                        retval = false;
                    Thread.Sleep(100);
                    if (!SetInputPin(device.Handle, Pins.GPIO_0, false))
                        retval = false;
                    Thread.Sleep(100);
                    if (!SetInputPin(device.Handle, Pins.GPIO_1, false))
                        retval = false;
                    Thread.Sleep(100);
                    if (!SetInputPin(device.Handle, Pins.GPIO_1, true))
                        retval = false;
                    Thread.Sleep(100);
                    if (!SetInputPin(device.Handle, Pins.GPIO_0, true))
                        retval = false;
                    Thread.Sleep(100);
                }
                else
                {
                    // Leaving: GPIO_1 is pulsed low then high, followed by a 1000 ms wait before
                    // the session closes.
                    if (!SetInputPin(device.Handle, Pins.GPIO_1, false))
                        retval = false;
                    Thread.Sleep(100);
                    if (!SetInputPin(device.Handle, Pins.GPIO_1, true))
                        retval = false;
                    Thread.Sleep(1000);
                }

                return retval;
            }
        }

        /// <summary>
        /// Passes pin as the mask and either pin or 0 as the value. For GPIO_1 with state true,
        /// mask and latch are both 0x0002 and success needs readVal &amp; 0x0002 to equal 0x0002;
        /// with state false the latch is 0, so the bit must read back as 0.
        /// </summary>
        private static bool SetInputPin(IntPtr device, Pins pin, bool state)
        {
            UInt32 writeVal = 0;
            if (state)
            {
                writeVal = (uint)pin;
            }

            CP210xRT_WriteLatch(device, (UInt32)pin, writeVal);
            Thread.Sleep(50);

            UInt16 readVal;
            CP210xRT_ReadLatch(device, out readVal);

            if ((readVal & (ushort)pin) == writeVal)
            {
                return true;
            }
            return false;
        }
    }
}
