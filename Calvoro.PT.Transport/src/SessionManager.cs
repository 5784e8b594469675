/*
 * Keeps one DeviceSession per port name. DetectDevices asks Driver.GetPortNames for the current
 * ports. In connected mode it adds sessions for new ports; otherwise it removes sessions whose
 * port is neither connected nor listed. If no session qualifies for removal, it instead removes
 * connected sessions that are no longer Alive. The property getters return list snapshots taken
 * under the dictionary lock, and detectDevicesLock serializes whole detection passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvoro.PT.Transport.CP210x;
using System.Reflection;
using log4net;

namespace Calvoro.PT.Transport
{
    public class SessionManager
    {
        private Dictionary<string, DeviceSession> deviceSessionsDict_ = new Dictionary<string, DeviceSession>();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns numDevices unchanged, whatever was added or removed.
        /// </summary>
        public uint DetectDevices(bool isConnected, uint numDevices, Action<string> onClosedEventHandler)
        {
            Dictionary<string, PortInfo> avalPorts;
            lock (detectDevicesLock)
            {
                avalPorts = null;
                log.Info("Retrieving avaliable ports");
                avalPorts = Driver.GetPortNames(numDevices);
                log.Info("Retrieving avaliable ports done");
                // Taken inside detectDevicesLock. ConnectedPorts and ConnectedSessions lock the
                // same dictionary again, which works because Monitor locks are reentrant.
                lock (deviceSessionsDict_)
                {
                    log.Info("DeviceSessionDictLock aquired");
                    if (isConnected)
                    {
                        foreach (var devicePort in avalPorts)
                        {
                            // Existing sessions are kept, so repeated detection adds no
                            // duplicates; connected mode never removes anything.
                            if (!deviceSessionsDict_.ContainsKey(devicePort.Key))
                            {
                                log.Info("Adding new session: " + devicePort.Key);
                                // The foreach variable is fresh per iteration, so each close
                                // handler reports its own port key.
                                deviceSessionsDict_.Add(devicePort.Key, new DeviceSession(devicePort.Key, devicePort.Value, () => onClosedEventHandler(devicePort.Key)));
                            }
                        }
                    }
                    else
                    {
                        // Don't remove connected ports that exists in the list
                        var removePorts = deviceSessionsDict_.Keys
                                                             .Where(key => !ConnectedPorts.Contains(key) && !avalPorts.ContainsKey(key))
                                                             .ToList();
                        // Also check ports whice are not in avaliable list but still connected
                        // This should not happen to ideal nore actually if session stops talking and couldn't handle that 
                        if(removePorts.Count == 0)
                        {
                            // The Alive check runs only when the first pass found nothing to
                            // remove.
                            foreach (DeviceSession session in ConnectedSessions)
                            {
                                if (!session.Alive) removePorts.Add(session.PortName);
                            }
                        }

                        foreach (var port in removePorts)
                        {
                            log.Info("Removing session: " + port);
                            // Close the session, disconnect the port, then drop the entry.
                            deviceSessionsDict_[port].CloseSession();
                            deviceSessionsDict_[port].DisconnectPort();
                            deviceSessionsDict_.Remove(port);
                            log.Info("Removing session" + port + " done!");
                        }
                    }
                    log.Info("DeviceSessionDictLock released");
                }
                log.Info("Returning devices number: " + numDevices);
                return numDevices;
            }
        }

        public IEnumerable<string> Ports
        {
            // Each getter copies into a list, so callers can enumerate without holding the lock.
            get { lock (deviceSessionsDict_) return deviceSessionsDict_.Select(deviceSession => deviceSession.Key).ToList(); }
        }

        public IEnumerable<string> ConnectedPorts
        {
            get { lock (deviceSessionsDict_) return deviceSessionsDict_.Where(deviceSession => deviceSession.Value.Connected).Select(deviceSession => deviceSession.Key).ToList(); }
        }

        public IEnumerable<DeviceSession> Sessions
        {
            get { lock (deviceSessionsDict_) return deviceSessionsDict_.Select(deviceSession => deviceSession.Value).ToList(); }
        }

        public IEnumerable<DeviceSession> ConnectedSessions
        {
            get { lock (deviceSessionsDict_) return deviceSessionsDict_.Where(deviceSession => deviceSession.Value.Connected).Select(deviceSession => deviceSession.Value).ToList(); }
        }

        public DeviceSession GetSession(string portName)
        {
            lock (deviceSessionsDict_)
            {
                try
                {
                    // A missing key raises KeyNotFoundException and a null name raises
                    // ArgumentNullException; both are logged and give null.
                    return deviceSessionsDict_[portName];
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Serializes whole DetectDevices calls, port lookup included.
        /// </summary>
        private object detectDevicesLock = new object();
    }
}
