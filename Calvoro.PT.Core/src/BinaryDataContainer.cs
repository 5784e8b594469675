using System.Collections.Generic;
using System.Linq;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// One block of image data as it is sent to the PB (download_image and the like).
    /// </summary>
    public class DataBlock
    {
        public ulong BlockAdress { get; set; }
        public byte[] BlockData { get; set; }
    }

    /// <summary>
    /// One contiguous flash region, written as a &lt;flash addr len /&gt; instruction (hex).
    /// </summary>
    public class FlashInstruction
    {
        public ulong Address { get; set; }
        public ulong Length { get; set; }
    }

    /// <summary>
    /// An image to be written to the PB: its data blocks (at most BlockSize bytes, never spanning a
    /// gap) and the contiguous regions they fill.
    /// </summary>
    public class BinaryDataContainer : RecordsStorage
    {
        public const int BlockSize = 256;

        public IEnumerable<DataBlock> GetDataBlocks()
        {
            return GetRecords(BlockSize).Select(r => new DataBlock { BlockAdress = r.Key, BlockData = r.Value });
        }

        public int GetDataBlocksCount()
        {
            return GetRegions().Sum(r => (r.Value.Length + BlockSize - 1) / BlockSize);
        }

        public IEnumerable<FlashInstruction> GetFlashInstructions()
        {
            return GetRegions().Select(r => new FlashInstruction { Address = r.Key, Length = (ulong)r.Value.Length });
        }
    }
}
