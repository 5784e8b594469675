/*
 * Holds one device connection: a serial port driver shared by the XML transport and the connection
 * ping, plus the port name and port info used for switching modes. ConnectPort and
 * StartPortCommunication bring the port up, and DisconnectPort stops the ping before closing it.
 * Switching programming mode closes the port, drives the device's GPIO with the stored port info
 * and reopens the port. Baud-rate changes go straight to the driver.
 */
namespace Calvoro.PT.Transport;

using System;
using System.Reflection;
using CP210x;

using log4net;

public class DeviceSession
{
    private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType);

    public event Action? OnSessionClosed;

    public IDriver SerialPort
    {
        get
        {
            return serialPortDriver_;
        }
    }

    public ITransport Transport
    {
        get
        {
            return transport_;
        }
    }

    public bool Connected
    {
        get
        {
            return serialPortDriver_.Connected;
        }
    }

    public string PortName { get; private set; }

    private PortInfo PortInfo { get; set; }

    public bool Alive
    {
        get
        {
            return serialPortDriver_.Alive;
        }
    }

    public DeviceSession(string portName, PortInfo portInfo, Action onClosedAction)
    {
        PortName = portName;
        PortInfo = portInfo;
        // The closed-callback becomes the event's first subscriber; CloseSession only raises it
        // and neither disconnects the port nor stops the ping.
        OnSessionClosed = onClosedAction;

        serialPortDriver_ = new SerialPortDriver();
        transport_ = new XMLTransport(serialPortDriver_);

        // The transport and the ping act on this same driver instance, so connecting,
        // disconnecting or a baud-rate change applies to both.
        connectionStatusPing_ = new ConnectionPing(serialPortDriver_);
    }

    public void ConnectPort()
    {
        serialPortDriver_.ConnectPort(PortName);
    }

    public void StartPing()
    {
        connectionStatusPing_.StartPing();
    }

    public void StopPing()
    {
        // This only signals the ping thread's stop event; the thread leaves its loop after its
        // current write or wait, and this call does not wait for it.
        connectionStatusPing_.StopPing();
    }

    public void StartPortCommunication(bool isProgrammingMode)
    {
        serialPortDriver_.StartPortCommunication(isProgrammingMode);
    }

    public void CloseSession()
    {
        OnSessionClosed?.Invoke();
    }

    public void DisconnectPort()
    {
        // Order is important. Stop the ping before disconnecting the port.
        connectionStatusPing_.StopPing();
        serialPortDriver_.DisconnectPort();
    }

    public void StopDataFlow()
    {
        // Same effect as StopPing; the port stays open.
        connectionStatusPing_.StopPing();
    }

    /// <summary>
    /// Resets the device connected on port COM port: disconnect, invoke reset, reconnect port
    /// </summary>
    public void Reset()
    {
        SetProgrammingMode(false);
    }

    public void SetProgrammingMode(bool programmingMode)
    {
        if (!serialPortDriver_.Connected)
        {
            // Requires a connected driver; nothing is touched if it is not connected.
            throw new TransportException("Please, try connecting the device first");
        }

        // Disconnect port before rebooting into Flash mode in order to allow system to free resources
        serialPortDriver_.DisconnectPort();

        // Start flash mode
        if (!GPIO.SetProgrammingMode(programmingMode, PortInfo))
        {
            // Thrown after DisconnectPort, so the port stays closed when the GPIO switch fails.
            throw new Exception("Failed to set the device into programming mode");
        }

        // Connect port back
        serialPortDriver_.ReconnectPort();
    }

    public void SetMaxSpeed()
    {
        serialPortDriver_.BaudRate = SerialPortDriver.MaxBaudRate;
        log.Info($"Switched baud rate on port {serialPortDriver_.PortName} to {SerialPortDriver.MaxBaudRate}");
    }

    public void SetCompatibleSpeed()
    {
        serialPortDriver_.BaudRate = SerialPortDriver.CompatibleBaudRate;
        log.Info($"Switched baud rate on port {serialPortDriver_.PortName} to {SerialPortDriver.CompatibleBaudRate}");
    }

    private readonly SerialPortDriver serialPortDriver_;
    private readonly XMLTransport transport_;
    private readonly ConnectionPing connectionStatusPing_;
}
