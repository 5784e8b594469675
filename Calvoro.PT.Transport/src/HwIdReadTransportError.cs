/*
 * A transport error whose Target is the one-character string for the given character code (65
 * gives "A"); the error code defaults to 212.
 */
namespace Calvoro.PT.Transport
{
    public class HwIdReadTransportError : TransportError
    {
        public string Target { get; private set; }
        public HwIdReadTransportError(uint targetDecimalAsciiCode, uint errorCode = 212, string error = "") : base(errorCode, error)
        {
            Target = ((char)targetDecimalAsciiCode).ToString();
        }
    }
}
