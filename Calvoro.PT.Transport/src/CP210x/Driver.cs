/*
 * Finds CP210x devices through the native manufacturing library and maps each usable one to a
 * serial port name. A caller first gets the count from GetNumDevices and then passes it to
 * GetPortNames. GetPortNames calls EnumerateDevices, which gathers each device's full path, serial
 * number and product string, the last two through a short-lived NativeDeviceSession. GetPortNames
 * then takes the port name from the Windows registry using pieces of the path, or uses the serial
 * number elsewhere, and keys a PortInfo by it. A failed native call throws DriverException with
 * the return code, while a device that cannot be opened or does not match is skipped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Ports;
using Microsoft.Win32;
using log4net;
using System.Reflection;

namespace Calvoro.PT.Transport.CP210x
{
    public sealed class Driver
    {
        /// <summary>
        /// Every member is static; the private constructor keeps the class from being instantiated.
        /// </summary>
        private Driver() { }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static Dictionary<uint, IntPtr> map = new Dictionary<uint, IntPtr>();
        private const string dllName = "CP210xManufacturing.dll";
        [DllImport(dllName, EntryPoint = "CP210x_GetNumDevices")]
        private static extern ReturnCodes CP210x_GetNumDevices(out UInt32 numDevices);
        [DllImport(dllName, EntryPoint = "CP210x_GetProductString")]
        private static extern ReturnCodes CP210x_GetProductString(UInt32 deviceNum, StringBuilder deviceString, GetProductStringFlags flags);
        [DllImport(dllName, EntryPoint = "CP210x_GetDeviceSerialNumber")]
        private static extern ReturnCodes CP210x_GetDeviceSerialNumber(IntPtr handle, StringBuilder serialNumber, out IntPtr length, Boolean convertToAscii);
        [DllImport(dllName, EntryPoint = "CP210x_GetDeviceProductString")]
        private static extern ReturnCodes CP210x_GetDeviceProductString(IntPtr handle, StringBuilder product, out IntPtr length, Boolean convertToAscii);

        /// <summary>
        /// On any result but success this throws DriverException with the native code, so
        /// numDevices is set only when the count was read.
        /// </summary>
        public static void GetNumDevices(out uint numDevices)
        {
            UInt32 numDevs = 0;
            ReturnCodes numDevicesRet = Driver.CP210x_GetNumDevices(out numDevs);

            if (numDevicesRet != ReturnCodes.CP210x_SUCCESS)
            {
                throw new DriverException((uint)numDevicesRet, "GetNumDevices error");
            }

            numDevices = numDevs;
        }//*** GetNumDevices END

        public static Dictionary<string, PortInfo> GetPortNames(uint numDevices)
        {
            // The count is unsigned, so this catches only zero; no native call is made and an
            // empty map is returned.
            if (numDevices <= 0)
            {
                return new Dictionary<string, PortInfo>();
            }

            List<DeviceInfo> devices = EnumerateDevices(numDevices);

            Dictionary<string, PortInfo> returnValue = new Dictionary<string, PortInfo>();

            for (int j = 0; j < devices.Count; j++)
            {
                DeviceInfo device = devices[j];
                // Every '#' becomes '\\' so one Split covers both separators; for example, a path
                // that splits into a, b, c, d, X, Y yields parts[4] = X and parts[5] = Y.
                string devicePath = device.productString.Replace('#', '\\').ToString();
                log.Info(devicePath);
                String[] parts = devicePath.Split('\\');
                // With fewer than six pieces parts[4] and parts[5] would not exist, so the device
                // is logged and left out of the result.
                if (parts.GetLength(0) < 6)
                {
                    log.Error(String.Format("Failed to split the product string {0} correctly", devicePath));
                    continue;
                }

                // Off Windows there is no registry: the port name is the device's serial number.
                string portName = device.deviceSerialNumber.ToString();
                if (OperatingSystem.IsWindows())
                {
                    // With the example pieces X and Y this opens
                    // HKLM\System\CurrentControlSet\Enum\USB\X\Y\Device Parameters and reads its
                    // PortName value; if the key is missing, the device is skipped.
                    string registryPath = @"System\CurrentControlSet\Enum\USB\" + parts[4] + @"\" + parts[5] + @"\Device Parameters";

                    using RegistryKey pKey = Registry.LocalMachine.OpenSubKey(registryPath);
                    if (pKey == null)
                    {
                        log.Error(String.Format(@"Failed to get registry value HKLM\{0}", registryPath));
                        continue;
                    }

                    portName = pKey.GetValue("PortName").ToString();
                }

                // DeviceIndex is kept so GPIO.SetProgrammingMode can reopen the same device by
                // index later.
                var portInfo = new PortInfo()
                {
                    SerialNumber = device.deviceSerialNumber.ToString(),
                    ProductString = device.deviceProductString.ToString(),
                    DeviceIndex = device.id
                };

                log.Info(String.Format("New port discovered. PortInfo {{ DeviceIndex = {0}, DeviceIdentidentification={1} }}, PortName = {2}", portInfo.DeviceIndex , portInfo.SerialNumber + " - " + portInfo.ProductString, portName));
                // Dictionary.Add throws ArgumentException if two devices yield the same port name.
                returnValue.Add(portName, portInfo);
            }

            return returnValue;
        }//*** GetPortNames END

        /// <summary>
        /// Builds one DeviceInfo per index from 0 to numDevices - 1 and keeps only devices that
        /// open with a handle and whose product string begins with PB31. The full path is read by
        /// index before any session opens, while the serial number and product string need the open
        /// handle.
        /// </summary>
        private static List<DeviceInfo> EnumerateDevices(uint numDevices)
        {
            log.Info(String.Format("EnumerateDevices({0})", numDevices));
            List<DeviceInfo> deviceList = new List<DeviceInfo>();

            for (uint deviceId = 0; deviceId < numDevices; deviceId++)
            {
                DeviceInfo newDeviceInfo = new DeviceInfo();
                newDeviceInfo.productString = new StringBuilder(128);
                newDeviceInfo.deviceSerialNumber = new StringBuilder(128);
                newDeviceInfo.deviceProductString = new StringBuilder(128);
                newDeviceInfo.id = deviceId;

                log.Info(String.Format("Retrieving product string, deviceId = {0}", deviceId));

                // A failure here aborts the whole enumeration with DriverException instead of
                // skipping this one device.
                ReturnCodes ret = CP210x_GetProductString(deviceId, newDeviceInfo.productString, GetProductStringFlags.CP210x_RETURN_FULL_PATH);

                if (ret != ReturnCodes.CP210x_SUCCESS)
                {
                    throw new DriverException((uint)ret, "CP210x_GetProductString error");
                }

                log.Info(String.Format("product string: {0}", newDeviceInfo.productString));

                using (NativeDeviceSession deviceSession = new NativeDeviceSession(deviceId))
                {
                    log.Info(String.Format("Retrieving device serial number, deviceId = {0}", deviceId));
                    // A Zero handle means Open reported an invalid handle or device not found, or
                    // the PID was not one the session keeps, so the device is skipped; the using
                    // block still disposes the session.
                    if (deviceSession.Handle == IntPtr.Zero)
                    {
                        continue;
                    }
                    IntPtr length = 0;

                    ret = CP210x_GetDeviceSerialNumber(deviceSession.Handle, newDeviceInfo.deviceSerialNumber, out length, true);

                    if (ret != ReturnCodes.CP210x_SUCCESS)
                    {
                        throw new DriverException((uint)ret, "Failed to get the device serial number");
                    }
                    log.Info(String.Format("serial number: {0}", newDeviceInfo.deviceSerialNumber));

                    log.Info(String.Format("Retrieving device product string, deviceId = {0}", deviceId));

                    ret = CP210x_GetDeviceProductString(deviceSession.Handle, newDeviceInfo.deviceProductString, out length, true);

                    if (ret != ReturnCodes.CP210x_SUCCESS)
                    {
                        throw new DriverException((uint)ret, "Failed to get the device product string");
                    }

                    string productString = newDeviceInfo.deviceProductString.ToString();
                    log.Info(String.Format("device product string: {0}", productString));
                    // The length check keeps Substring from throwing on strings shorter than four
                    // characters, so a product string like PB3 is skipped rather than failing.
                    if (productString.Length < 4 || !productString.Substring(0, 4).Equals("PB31"))
                    {
                        continue;
                    }
                }
                // Reached only when both handle reads succeeded and the prefix matched; the
                // session is already closed here, but the filled StringBuilders are still held in
                // the record.
                deviceList.Add(newDeviceInfo);
            }
            return deviceList;
        }//*** EnumerateDevices END
    }//*** Driver END
}
