/*
 * Wraps one PTSerialPort behind IDriver. ConnectPort creates and configures the port on first use,
 * opens it, keeps the system awake and waits 500 ms. StartPortCommunication must follow, because
 * Read takes bytes only from the queue that the port's read thread fills. Write sends each ASCII
 * command with "\n\r" appended, and Read returns one CR/LF-delimited line under readLock.
 * DataReceived events are passed on to registered callbacks, and DisconnectPort drops the speed,
 * discards input, closes the port and releases the awake request.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using log4net;
using System.Reflection;

namespace Calvoro.PT.Transport
{
    public class SerialPortDriver : System.Runtime.ConstrainedExecution.CriticalFinalizerObject, IDriver
    {
        /// <summary>
        ///     Prevents the computer from entering "sleep" mode while a port is open.
        /// </summary>
        public static void PreventPowerSave()
        {
            // SetThreadExecutionState returns 0 on failure. ES_CONTINUOUS keeps the request in
            // force until a later call with ES_CONTINUOUS alone, which DisconnectPort makes.
            if (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED) == 0u)
            {
                // A failure is only written to the console; connecting goes on.
                Console.WriteLine("SetThreadExecutionState failed. Do something here...");
            }
        }

        /// <summary>
        /// Invoked from the port's DataReceived event, which SerialPort raises on a worker thread.
        /// </summary>
        private event Action onDataAvaliable_;

        #region Public Methods and Actions

        #region Public Constants

        /// <summary>
        /// Forwards to the PTSerialPort statics, so changing them there changes these too.
        /// </summary>
        public static int MaxBaudRate
        {
            get { return PTSerialPort.MaxBaudRate; }
        }

        public static int CompatibleBaudRate
        {
            get { return PTSerialPort.CompatibleBaudRate; }
        }

        #endregion


        /// <summary>
        /// Set the connected device speed to low, default after write operation
        /// </summary>
        public void SetLowSpeed()
        {
            // Does nothing on a closed port. It needs serialPort_ to exist, which happens only
            // after ConnectPort.
            if (serialPort_.IsOpen)
                serialPort_.BaudRate = CompatibleBaudRate;
        }

        #region Public Properties
        public int BaudRate
        {
            get
            {
                // Before the first ConnectPort there is no port object, so both accessors throw
                // TransportException.
                if (serialPort_ == null)
                {
                    throw new TransportException("No connection established. Try connecting the device first");
                }

                return serialPort_.BaudRate;
            }

            set
            {
                if (serialPort_ == null)
                {
                    throw new TransportException("No connection established. Try connecting the device first");
                }

                serialPort_.BaudRate = value;
            }
        }

        public string PortName
        {
            get
            {
                // Gives "Unknown" while the port is closed, even if a name was set earlier.
                var port_name = "Unknown";
                if (serialPort_ != null && serialPort_.IsOpen)
                {
                    port_name = serialPort_.PortName;
                }
                return port_name;
            }
        }

        public bool Alive
        {
            get
            {
                var result = true;
                try
                {
                    // Probes by sending an empty command, which puts only "\n\r" on the wire and
                    // is not logged; any exception counts as not alive.
                    Write("");
                }
                catch(Exception)
                {
                    result = false;
                }
                return result;
            }
        }

        public bool Connected
        {
            get
            {
                if (serialPort_ == null)
                {
                    return false;
                }
                return serialPort_.IsOpen;
            }
        }

        public bool IsOpen()
        {
            return Connected;
        }

        #endregion

        #region Public Methods

        public void ConnectPort(string portName)
        {
            // The port object is created once and reused on later connects, keeping its settings
            // and DataReceived handler.
            if (serialPort_ == null)
            {
                InitializeSerialPort();
            }

            if (serialPort_.IsOpen)
            {
                // Connecting an open port is rejected rather than reopened.
                throw new Exception("ConnectPort() error: cannot connect an already connected port");
            }

            serialPort_.PortName = portName;
            serialPort_.Open();
            PreventPowerSave();

            // NOTE: The Bluetooth device needs some time to set-up the OS port.
            Thread.Sleep(500);
        }

        public void StartPortCommunication(bool isProgrammingMode)
        {
            // Needs a prior ConnectPort. The read thread exits when the port closes, so
            // ReconnectPort must be followed by this call again.
            serialPort_.StartPortCommunication(isProgrammingMode);
        }

        private void InitializeSerialPort()
        {
            var port = new PTSerialPort();
            port.BaudRate = CompatibleBaudRate;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Parity = System.IO.Ports.Parity.None;
            // The port is typed PTSerialPort, so this sets the hidden queue wait, not the base
            // read timeout; the base timeout comes from SetResponsePingInterval below.
            port.ReadTimeout = 300;
            port.WriteTimeout = 300;

            // Take action with data received
            port.DataReceived +=
                (object o, SerialDataReceivedEventArgs s) =>
                {
                    // Shares its lock with register and unregister, so once
                    // UnregisterOnReadCallback returns, that callback is not started again.
                    lock (onDataEventGuard)
                    {
                        onDataAvaliable_?.Invoke();
                    }
                };
            serialPort_ = port;

            // The base read timeout starts at 200 ms.
            SetResponsePingInterval(ResponsePingIntervalSettings.Normal);
        }

        public void SetResponsePingInterval(ResponsePingIntervalSettings settings)
        {
            // The switch has no default, so any other setting leaves the timeout unchanged.
            switch (settings)
            {
                case ResponsePingIntervalSettings.Normal:
                    // The read thread treats this many milliseconds of silence as a timeout.
                    // Outside programming mode that triggers the port's baud-rate reset.
                    serialPort_.SetPingAwaitTimeout(200);
                    break;

                case ResponsePingIntervalSettings.Higher:
                    serialPort_.SetPingAwaitTimeout(1000);
                    break;
            }
        }

        public void RegisterOnReadCallback(Action callback)
        {
            lock (onDataEventGuard)
            {
                this.onDataAvaliable_ += callback;
            }
        }

        public void UnregisterOnReadCallback(Action callback)
        {
            lock (onDataEventGuard)
            {
                this.onDataAvaliable_ -= callback;
            }
        }

        public void ReconnectPort()
        {
            if (this.serialPort_ == null)
            {
                throw new Exception("Cannot reconnect a port which doesn't exist. Try connecting it first.");
            }

            // Reopens the same port object with its earlier name and settings; an already open
            // port is left as is.
            if (!this.serialPort_.IsOpen)
            {
                this.serialPort_.Open();
                PreventPowerSave();
            }
        }

        public void DisconnectPort()
        {
            if (serialPort_ == null)
                return;
            string port_name = this.serialPort_.PortName;

            log.Info("Disconnecting port " + port_name);

            // Errors here are logged, not thrown, so the power state is still released and the
            // close is still logged.
            try
            {
                // The inner finally closes the port even if lowering the speed or discarding
                // fails, for example after the device was removed.
                try
                {
                    // Set the port speed to initial speed, so it is compatible with all devices
                    this.SetLowSpeed();
                    // Discard data in in-buffer
                    this.serialPort_.DiscardInBuffer();
                }
                finally
                {
                    // Closed even when the lines above throw, e.g. after the device was unplugged.
                    this.serialPort_.Close();
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            // ES_CONTINUOUS alone clears the awake request set by PreventPowerSave.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
            log.Info("Port " + port_name + " is closed");
        }

        public void Write(string data)
        {
            if (this.serialPort_ == null)
            {
                throw new TransportException("Cannot write to the port. Try connect the device first");
            }

            // Only the exact pair "\n\r" is rejected, since it is the terminator appended below; a
            // lone "\n" or "\r" passes.
            if (data.Contains("\n\r"))
                throw new Exception("SerialPortDriver.Write(): wrong data format");
            // For example, "PING" goes out as P I N G 0x0A 0x0D; characters outside ASCII become
            // '?'.
            var tosend = Encoding.ASCII.GetBytes(data + "\n\r");
            // NOTE: fix for trailing \n\r in log strings
            if (data.Length > 0)
                log.Info(string.Format("[{0}:{2}] <- {1}", serialPort_.PortName, data, serialPort_.BaudRate));
            // PTSerialPort.Write holds its writeLock, so concurrent commands do not interleave.
            serialPort_.Write(tosend, 0, tosend.Length);
        }

        public string Read(int timeOutMilliseconds)
        {
            if (this.serialPort_ == null)
            {
                throw new TransportException("Cannot read from the port. Try connect the device first");
            }

            // Any smaller value is raised to 10000, so Read(2000) still waits up to 10 s for each
            // byte.
            if (timeOutMilliseconds < 10000)
                timeOutMilliseconds = 10000;
            try
            {
                // This is the hidden PTSerialPort timeout, so it bounds the wait for queued bytes,
                // not the base serial read.
                serialPort_.ReadTimeout = timeOutMilliseconds;
                List<char> charList = new List<char>();

                char c;
                // Holds readLock for the whole line, so BytesToRead, DiscardData and
                // ReadExistingBuffer cannot take bytes from the middle of it.
                lock (readLock)
                {
                    do
                    {
                        // Read all '\r' and '\n' in the beginning of the response
                        c = (char)serialPort_.ReadByte();
                    } while (c == '\r' || c == '\n');


                    // Collects from the first non-CR/LF byte up to the next CR or LF, which is
                    // consumed and dropped. For example, queued "\rOK\r" returns "OK".
                    do
                    {
                        charList.Add(c);
                        c = (char)serialPort_.ReadByte();
                    } while (c != '\r' && c != '\n');
                }
                string response = new string(charList.ToArray());
                // Lines containing "Debug" are returned without being logged.
                if (!response.Contains("Debug"))
                    log.Info(string.Format("[{0}:{2}] -> {1}", serialPort_.PortName, response, serialPort_.BaudRate));
                return response;
            }
            catch (TimeoutException e)
            {
                log.Error(string.Format("SerialPort.Read(): timeout exceeded, msg = {0}; timeout = {1}", e.Message, timeOutMilliseconds));
                // A timeout loses any partial line. DiscardInBuffer clears both the driver buffer
                // and the queue, then null is returned.
                serialPort_.DiscardInBuffer();
                return null;
            }
            catch (InvalidOperationException e)
            {
                // Also returns null, so callers must handle null from both failure paths.
                log.Error(string.Format("SerialPort.Read(): operation error, try opening the port before reading, msg = {0}", e.Message));
                return null;
            }
        }

        public int BytesToRead()
        {
            lock (readLock)
            {
                // Counts bytes already in the read thread's queue, not the driver buffer.
                return serialPort_.BytesToRead;
            }
        }

        public void DiscardData()
        {
            lock (readLock)
            {
                // The text is thrown away; only the clearing of the queue and driver buffer
                // matters.
                serialPort_.ReadExisting();
            }
        }

        public string ReadExistingBuffer()
        {
            string existingData;
            lock (readLock)
            {
                // Null when nothing is queued.
                existingData = serialPort_.ReadExisting();
            }

            return existingData;
        }

        #endregion

        #endregion

        #region Private Members

        /// <summary>
        /// Null until the first ConnectPort, then kept for the object's lifetime.
        /// </summary>
        private PTSerialPort serialPort_;

        // Used to prevent "sleep" after a period of inactivity. excellent for presentations, watching movies, etc.
        // For more information see: http://msdn.microsoft.com/en-us/library/aa373208(VS.85).aspx
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint SetThreadExecutionState(EXECUTION_STATE esFlags);

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private object onDataEventGuard = new object();
        private object readLock = new object();
        #endregion
    }
}
