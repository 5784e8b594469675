/*
 * Contracts for a serial-style driver, covering string writes, timed reads, buffer inspection,
 * read callbacks, and speed and ping-interval settings, plus the small enums used with it.
 */
using System;

namespace Calvoro.PT.Transport
{
    public enum ErrorContext
    {
        Compare,
        Program
    }

    /// <summary>
    /// Marked Flags so values combine bitwise; for example, ES_CONTINUOUS | ES_SYSTEM_REQUIRED
    /// gives 0x80000001.
    /// </summary>
    [Flags]
    public enum EXECUTION_STATE : uint
    {
        ES_AWAYMODE_REQUIRED = 0x00000040,
        ES_CONTINUOUS = 0x80000000,
        ES_DISPLAY_REQUIRED = 0x00000002,
        ES_SYSTEM_REQUIRED = 0x00000001
    }

    public interface IDriver
    {
        void Write(string data);

        string Read(int timeOutMilliseconds);
        
        void DiscardData();
        bool IsOpen();

        int BytesToRead();
        string ReadExistingBuffer();

        void RegisterOnReadCallback(Action callback);
        void UnregisterOnReadCallback(Action callback);

        void SetLowSpeed();

        void SetResponsePingInterval(ResponsePingIntervalSettings settings);
    }

    public enum ResponsePingIntervalSettings
    {
        Normal,
        Higher
    }
}
