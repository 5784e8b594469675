namespace Calvoro.PT.Transport;

using System;
using System.Threading;

// The purpose of this class is to detect the port disconnect and start port reconnect logic.
internal class ConnectionPing
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType);

    public int PingInterval { get; set; }

    public string PingString { get; set; }

    private readonly AutoResetEvent stopPingEvent_ = new(false);
    private Thread pingThread_;
    private IDriver serialPort_;

    public ConnectionPing(IDriver serialPort)
    {
        // Milliseconds, used as the WaitOne timeout between pings.
        PingInterval = 40;
        PingString = "";

        serialPort_ = serialPort;
    }

    public void StartPing()
    {
        log.Info("Starting the ping");
        // Set makes an earlier ping thread exit, and the join waits until it has, even when it
        // was busy writing. Reset then leaves the event unsignalled for the new thread.
        stopPingEvent_.Set();
        pingThread_?.Join();
        stopPingEvent_.Reset();

        pingThread_ = new(new ThreadStart(PingThreadProc))
        {
            IsBackground = true
        };

        pingThread_.Start();

        log.Info("Ping started");
    }

    public void StopPing()
    {
        stopPingEvent_.Set();
    }

    void PingThreadProc()
    {
        do
        {
            // Any exception from the write is taken as a lost connection.
            try
            {
                serialPort_.Write(PingString);
            }
            catch (Exception err)
            {
                log.Error("Connection ping error: " + err.Message + " Try to reconnect USB");
                // Signals the event, so the loop's WaitOne returns true and the thread ends after
                // the first failure.
                StopPing();
            }

        } while (!stopPingEvent_.WaitOne(PingInterval));

        log.Info("Stopped connection ping");
    }
}
