/*
 * Wraps the native handle for one device index so callers can use it in a using block and have it
 * closed afterwards. The constructor opens the device and reads its PID, keeping the handle only
 * for the two PIDs it recognises. Any other PID, or an open that reports an invalid handle or
 * device not found, leaves Handle at Zero, which callers check before using it. Other failures
 * throw DriverException. Dispose and the finalizer share one close path guarded by a flag, so the
 * handle is closed at most once.
 */
using System;
using System.Runtime.InteropServices;

namespace Calvoro.PT.Transport.CP210x
{
    //Helper class designed to protect Driver methods from improper usage (should be used within "using" block).
    internal class NativeDeviceSession : IDisposable
    {
        private const string dllName = "CP210xManufacturing.dll";
        [DllImport(dllName, EntryPoint = "CP210x_Open")]
        private static extern ReturnCodes CP210x_Open(uint deviceNum, ref IntPtr handle);
        [DllImport(dllName, EntryPoint = "CP210x_Close")]
        private static extern ReturnCodes CP210x_Close(IntPtr handle);
        [DllImport(dllName, EntryPoint = "CP210x_Reset")]
        private static extern ReturnCodes CP210x_Reset(IntPtr handle);
        [DllImport(dllName, EntryPoint = "CP210x_GetDevicePid")]
        private static extern ReturnCodes CP210x_GetDevicePid(IntPtr handle, ref UInt16 pid);

        /// <summary>
        /// Zero means there is no usable device; only the constructor sets a real handle, and
        /// closing resets it to Zero.
        /// </summary>
        private IntPtr handle_ = IntPtr.Zero;
        public IntPtr Handle
        {
            get { return handle_; }
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public NativeDeviceSession(uint deviceNum)
        {
            log.Info(String.Format("Opening device session, deviceId = {0}", deviceNum));
            IntPtr tmpHandle = IntPtr.Zero;
            handle_ = IntPtr.Zero;

            // The handle is held in tmpHandle and copied into handle_ only after the PID check, so
            // Dispose never closes a handle that the constructor already closed.
            ReturnCodes ret = CP210x_Open(deviceNum, ref tmpHandle);

            if (ret == ReturnCodes.CP210x_SUCCESS)
            {
                UInt16 _pid = 0;
                ret = CP210x_GetDevicePid(tmpHandle, ref _pid);
                if (ret == ReturnCodes.CP210x_SUCCESS)
                {
                    // A device with any other PID is not adopted: its handle is closed and Handle
                    // stays Zero.
                    if (_pid == 0xEA60) { // felix PID
                        handle_ = tmpHandle;
                    }
                    else if (_pid == 0x884B) // ib 3.0 PID
                    {
                        handle_ = tmpHandle;
                        return;
                    }
                    else
                    {
                        CP210x_Close(tmpHandle);
                    }
                }
                else
                {
                    log.Error(String.Format("CP210x_GetDevicePid failed! ret = {0}", ret));
                    CP210x_Close(tmpHandle);
                    // The handle is closed before throwing, because a constructor that throws
                    // yields no object for using to dispose.
                    throw new DriverException((uint)ret, "Failed to get device PID");
                }
            }
            else if (ret == ReturnCodes.CP210x_INVALID_HANDLE)
            {
                // Not treated as an error: the session exists with Handle Zero and callers skip
                // the device.
                log.Info("CP210x_INVALID_HANDLE error detected - the device is probably already connected");
                return;
            }   
            else if (ret == ReturnCodes.CP210x_DEVICE_NOT_FOUND)
            {
                log.Info("CP210x_DEVICE_NOT_FOUND error detected - the device is probably already connected");
                return;
            }
            else
            {
                log.Error(String.Format("CP210x_Open failed! ret = {0}", ret));
                // Any other open code throws with no handle kept.
                throw new DriverException((uint)ret, "Failed to open device");
            }
        }

        /// <summary>
        /// Closes the handle, then stops the finalizer from running for an object that is already
        /// cleaned up.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the explicit call and the finalizer close the handle the same way; the disposed
        /// flag turns any later call into a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (handle_ != IntPtr.Zero)
                {
                    log.Info("Closing device session " + handle_.ToString());
                    CP210x_Close(handle_);
                    handle_ = IntPtr.Zero;
                }
                disposed = true;
            }
        }

        private bool disposed = false;

        /// <summary>
        /// Closes the handle if Dispose was never called.
        /// </summary>
        ~NativeDeviceSession()
        {
            Dispose(false);
        }
    }//*** NativeSession END
}
