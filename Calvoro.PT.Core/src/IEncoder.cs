using System.Collections.Generic;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to allow to encode data into strings to be used by the protocol
    /// </summary>
    public interface IEncoder
    {
        /// <summary>
        /// Gets the encoded strings.
        /// </summary>
        /// <returns>A list of YModem encoded strings.</returns>
        IEnumerable<string> GetEncodedStrings();
    }
}
