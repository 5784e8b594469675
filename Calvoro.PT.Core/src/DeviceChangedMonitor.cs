/*
 * Polls the CP210x driver every 500 ms on a background thread and raises DeviceChangeDetected with
 * true when the device count rises and false when it falls, passing the new count each time. One
 * shared instance is built statically and reached through Instance. Start launches the thread, and
 * Stop, Dispose or the finalizer set a stop flag and join it. The remembered count starts at zero,
 * so devices already attached when polling begins are reported as an arrival on the first pass.
 */
using log4net;
using System;
using System.Reflection;
using System.Threading;
using Calvoro.PT.Transport;
using CP210x = Calvoro.PT.Transport.CP210x;

namespace Calvoro.PT.Core
{
    public sealed class DeviceChangedMonitor : IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by StopMonitoring and read by the polling loop at the top of each pass, so a stop
        /// takes effect within about one 500 ms sleep.
        /// </summary>
        bool m_stopMonitorThread;
        static readonly DeviceChangedMonitor m_Instance = new DeviceChangedMonitor();
        Thread m_deviceChangedMonitorThread;

        /// <summary>
        /// Last count seen by the polling thread; only that thread reads or writes it.
        /// </summary>
        uint currentDevicesNumber = 0;

        DeviceChangedMonitor()
        {
            // The thread is created here but not started, so Start must be called before any event
            // is raised.
            m_deviceChangedMonitorThread = new Thread(MonitorThreadProc);
            m_deviceChangedMonitorThread.IsBackground = true;
        }

        public static DeviceChangedMonitor Instance
        {
            get
            {
                return m_Instance;
            }
        }

        ~DeviceChangedMonitor()
        {
            StopMonitoring(false);
        }
        public void Dispose()
        {
            StopMonitoring(true);
        }
        void StopMonitoring(bool disposing)
        {
            // Only an alive thread is flagged and joined, so Stop before Start, or a second Stop,
            // returns at once.
            if (m_deviceChangedMonitorThread != null && m_deviceChangedMonitorThread.IsAlive)
            {
                m_stopMonitorThread = true;
                m_deviceChangedMonitorThread.Join();
            }
        }

        public event DeviceChangeDetectedEventHandler DeviceChangeDetected;

        public void Start()
        {
            m_deviceChangedMonitorThread.Start();
        }

        public void Stop()
        {
            StopMonitoring(true);
        }

        void MonitorThreadProc()
        {
            while (!m_stopMonitorThread)
            {
                uint numDevices;
                CP210x.Driver.GetNumDevices(out numDevices);

                // Example: the count going from 0 to 2 raises (true, 2) once; from 2 to 1 it
                // raises (false, 1). Handlers run on the polling thread.
                if(numDevices > currentDevicesNumber)
                {
                    currentDevicesNumber = numDevices;
                    if (DeviceChangeDetected != null)
                    {
                        DeviceChangeDetected(true, currentDevicesNumber);
                    }
                }
                if (numDevices < currentDevicesNumber)
                {
                    currentDevicesNumber = numDevices;
                    if (DeviceChangeDetected != null)
                    {
                        DeviceChangeDetected(false, currentDevicesNumber);
                    }
                }
                
                Thread.Sleep(500);
            }
        }
    }
}
