/*
 * A transport exception carrying a numeric code, with a message formed as "Error 212:", a blank
 * line, then the given text.
 */
namespace Calvoro.PT.Transport
{
    ///<summary>
    /// Contains error with device label
    /// </summary>
    public class TransportError : TransportException
    {
        public uint ErrorCode { get; private set; }
        public TransportError (uint errorCode, string message) : base($"Error {errorCode}:\n\n" + message)
        {
            ErrorCode = errorCode;
        }
    }
}
