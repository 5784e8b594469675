using System.Collections.Generic;
using System.Linq;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Image data by address, as the parsers hand it over. A later record overwrites the bytes of
    /// an earlier one at the same addresses.
    /// </summary>
    public class RecordsStorage : IDataStorage, IRecordStorage
    {
        protected readonly SortedDictionary<ulong, byte> memory_ = new SortedDictionary<ulong, byte>();

        public void AddRecord(byte[] data, ulong recordAdress)
        {
            for (var i = 0; i < data.Length; i++)
            {
                memory_[recordAdress + (ulong)i] = data[i];
            }
        }

        public bool IsEmpty => memory_.Count == 0;

        public ulong LowestAddress => memory_.Count == 0 ? 0 : memory_.Keys.First();

        /// <summary>
        /// The address of the last byte held (not one past it).
        /// </summary>
        public ulong HighestAddress => memory_.Count == 0 ? 0 : memory_.Keys.Last();

        /// <summary>
        /// Appends every byte from the lowest to the highest address to outputBuffer, filling the
        /// gaps with padByte, and gives that address range back.
        /// </summary>
        public void GetBinaryBuffer(List<byte> outputBuffer, ref ulong lowestAddress, ref ulong highestAddress, byte padByte)
        {
            lowestAddress = LowestAddress;
            highestAddress = HighestAddress;
            if (memory_.Count == 0)
            {
                return;
            }
            for (var address = lowestAddress; address <= highestAddress; address++)
            {
                outputBuffer.Add(memory_.TryGetValue(address, out var value) ? value : padByte);
            }
        }

        /// <summary>
        /// Contiguous runs of data, lowest address first.
        /// </summary>
        public IEnumerable<KeyValuePair<ulong, byte[]>> GetRegions()
        {
            var start = 0UL;
            var next = 0UL;
            var run = new List<byte>();
            foreach (var pair in memory_)
            {
                if (run.Count > 0 && pair.Key != next)
                {
                    yield return new KeyValuePair<ulong, byte[]>(start, run.ToArray());
                    run.Clear();
                }
                if (run.Count == 0)
                {
                    start = pair.Key;
                }
                run.Add(pair.Value);
                next = pair.Key + 1;
            }
            if (run.Count > 0)
            {
                yield return new KeyValuePair<ulong, byte[]>(start, run.ToArray());
            }
        }

        /// <summary>
        /// The data in pieces of at most recordSize bytes; a piece never spans a gap.
        /// </summary>
        public IEnumerable<KeyValuePair<ulong, byte[]>> GetRecords(int recordSize)
        {
            foreach (var region in GetRegions())
            {
                for (var offset = 0; offset < region.Value.Length; offset += recordSize)
                {
                    var length = System.Math.Min(recordSize, region.Value.Length - offset);
                    var piece = new byte[length];
                    System.Array.Copy(region.Value, offset, piece, 0, length);
                    yield return new KeyValuePair<ulong, byte[]>(region.Key + (ulong)offset, piece);
                }
            }
        }
    }
}
