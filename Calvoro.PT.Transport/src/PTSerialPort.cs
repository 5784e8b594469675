/*
 * A SerialPort subclass in which a background thread reads bytes from the base port into a queue,
 * and hidden versions of ReadByte, ReadExisting, BytesToRead, DiscardInBuffer, Write and Close
 * work on that queue. Because the members use "new" rather than override, calls made through a
 * plain SerialPort reference reach the base members instead. StartPortCommunication must run after
 * the port is open, or ReadByte only times out. The thread drops zero bytes and collapses runs of
 * CR/LF into one byte. Outside programming mode, a read timeout makes it clear the buffers and
 * switch the baud rate.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;

namespace Calvoro.PT.Transport
{
    public class PTSerialPort : SerialPort
    {
        public static int MaxBaudRate = 38400;
        /// <summary>
        /// Public and mutable statics, read by HandleConnectionInterrupt and passed through by
        /// SerialPortDriver.
        /// </summary>
        public static int CompatibleBaudRate = 38400;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private CancellationTokenSource _cancellationTokenSource;
        private Thread readThread;
        /// <summary>
        /// Holds byte values 0–255 from base.ReadByte. It is also the lock object shared by the
        /// read thread and all consumers.
        /// </summary>
        private Queue<int> dataQueue;
        /// <summary>
        /// Set whenever a byte is queued and reset explicitly when the queue is drained or
        /// discarded, so its state matches whether data is waiting.
        /// </summary>
        private AutoResetEvent dataReceivedEvent = new AutoResetEvent(false);
        private object writeLock = new object();

        public PTSerialPort()
        {
            dataQueue = new Queue<int>();
        }

        /// <summary>
        /// Hides the base property: this is how long ReadByte waits for queued data. The base
        /// ReadTimeout, set through SetPingAwaitTimeout, bounds each blocking read in the thread.
        /// </summary>
        public new int ReadTimeout { get; set; }

        public void SetPingAwaitTimeout(int timeout)
        {
            // Sets the base timeout, so a silence of this length raises TimeoutException inside
            // ReadThreadProc.
            base.ReadTimeout = timeout;
        }

        public void StartPortCommunication(bool isProgrammingMode)
        {
            // Each start gets a fresh token source, so a thread stopped by Close can be followed
            // by a new one.
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;
            readThread = new Thread(() => ReadThreadProc(isProgrammingMode, token));
            // A background thread does not keep the process alive.
            readThread.IsBackground = true;
            readThread.Start();
        }

        private void StopReadThread()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        public new void Close()
        {
            log.Info("Closing the port" + base.PortName);
            if (readThread != null)
            {
                StopReadThread();
                // Join returns only after the loop sees cancellation. The blocking base read can
                // hold it for up to the base ReadTimeout.
                readThread?.Join();
                readThread = null;
            }
            log.Info("Read thread aborted");
            // Cleared after the thread has stopped, so no byte is queued after the discard.
            DiscardDataQueue();
            if (base.IsOpen)
            {
                base.Close();
            }
        }

        public new void DiscardInBuffer()
        {
            if (base.IsOpen)
            {
                base.DiscardInBuffer();
            }
            DiscardDataQueue();
        }

        public new string ReadExisting()
        {
            // Drains the driver buffer and throws its string away; the result comes only from the
            // queue.
            base.ReadExisting();
            int[] data;
            lock (dataQueue)
            {
                if (dataQueue.Count == 0)
                {
                    // An empty queue gives null, not an empty string.
                    return null;
                }
                data = dataQueue.ToArray();
                DiscardDataQueue();
            }
            // Encoding.ASCII turns bytes above 127 into '?'.
            return Encoding.ASCII.GetString(data.Select(item => (byte)item).ToArray());
        }

        public new int BytesToRead
        {
            get
            {
                lock (dataQueue)
                {
                    return dataQueue.Count;
                }
            }
        }

        public new void Write(byte[] buffer, int offset, int length)
        {
            lock (writeLock)
            {
                base.Write(buffer, offset, length);
            }
        }

        public new int ReadByte()
        {
            // With data already queued there is no wait. Otherwise it waits up to the hidden
            // ReadTimeout; for example, SerialPortDriver.Read sets 10000 ms.
            if (dataQueue.Count == 0 && !dataReceivedEvent.WaitOne(ReadTimeout))
            {
                throw new TimeoutException("Data read timeout");
            }
            int data;
            lock (dataQueue)
            {
                data = dataQueue.Dequeue();
                if (dataQueue.Count == 0)
                {
                    // Reset once drained so the next call waits instead of seeing a stale signal.
                    dataReceivedEvent.Reset();
                }
            }
            return data;
        }

        private void DiscardDataQueue()
        {
            lock (dataQueue)
            {
                dataQueue.Clear();
                dataReceivedEvent.Reset();
            }
        }

        private void ReadThreadProc(bool isProgrammingMode, CancellationToken token)
        {
            // Kept across iterations, so "\r\n\r\n" reaches the queue as a single "\r".
            bool previousWasNewLine = false;
            Action onReadTimeout = () =>
            {
                if (!isProgrammingMode)
                {
                    HandleConnectionInterrupt();
                }
            };

            while (!token.IsCancellationRequested)
            {
                try
                {
                    int data = -1;
                    if (base.IsOpen)
                    {
                        // Blocks for up to the base ReadTimeout, 200 or 1000 ms as set by
                        // SerialPortDriver.
                        data = base.ReadByte();
                    }
                    else
                    {
                        // The loop also ends once the port is closed, so a reopened port needs
                        // StartPortCommunication again.
                        break;
                    }

                    if (data == 0)
                    {
                        // Zero bytes are dropped without changing the newline state.
                        continue;
                    }

                    if (data != -1)
                    {
                        // Collapse consecutive new line symbols into one
                        if (IsNewLineSymbol(data))
                        {
                            if (previousWasNewLine)
                            {
                                continue;
                            }
                            previousWasNewLine = true;
                        }
                        else
                        {
                            previousWasNewLine = false;
                        }

                        lock (dataQueue)
                        {
                            dataQueue.Enqueue(data);
                            // Set inside the lock so a consumer cannot reset the event between the
                            // enqueue and the signal.
                            dataReceivedEvent.Set();
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // In programming mode, silent periods are ignored.
                    onReadTimeout();
                }
                catch (Exception e)
                {
                    log.Info(e.StackTrace);
                    log.Info(e.Message);
                    // Any other failure clears the queue and backs off 500 ms, so the loop does
                    // not spin while the port is failing.
                    DiscardDataQueue();
                    Thread.Sleep(500);
                }
            }
        }

        private void HandleConnectionInterrupt()
        {
            try
            {
                DiscardDataQueue();
                base.DiscardInBuffer();
                // Steps down to CompatibleBaudRate, waits 60 ms, then returns to MaxBaudRate; with
                // both at 38400 the rate ends where it began.
                base.BaudRate = CompatibleBaudRate;
                Thread.Sleep(60);
                base.BaudRate = MaxBaudRate;
            }
            catch (Exception e)
            {
                // Only logged, so the read thread keeps running.
                log.Error(e.Message);
            }
        }

        private bool IsNewLineSymbol(int data)
        {
            return data == '\n' || data == '\r';
        }
    }
}
