using System.Collections.Generic;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to retrieve records of a hex file in binary format
    /// </summary>
    public interface IRecordStorage
    {
        /// <summary>
        /// Gets the lowest address in a hex file, to be used ones the hex file is loaded.
        /// </summary>
        /// <value>
        /// The lowest address.
        /// </value>
        ulong LowestAddress { get; }

        /// <summary>
        /// Gets the highest address in a hex file, to be used ones the hex file is loaded.
        /// </summary>
        /// <value>
        /// The highest address.
        /// </value>
        ulong HighestAddress { get; }

        /// <summary>
        /// Gets the records.
        /// </summary>
        /// <param name="recordSize">Size of the record to retrieve.</param>
        /// <returns>A byte array </returns>
        IEnumerable<KeyValuePair<ulong, byte[]>> GetRecords(int recordSize);
    }
}
