using System;

namespace Calvoro.PT.ConsoleApp
{
    /// <summary>
    /// Ends the console run with the given exit code; Program.Main prints the message and returns
    /// the code.
    /// </summary>
    class ConsoleModeException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ConsoleModeException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
