using System.Collections.Generic;
using System.Text;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Writes stored records as S-record lines, each ending in "\r\n": an S0 header, data records
    /// of up to 32 bytes (S1, S2 or S3, by the highest address) and the matching S9, S8 or S7 end.
    /// </summary>
    public class MotFileEncoder : IEncoder
    {
        private const int RecordSize = 32;
        private readonly RecordsStorage storage_;

        public MotFileEncoder(RecordsStorage storage)
        {
            storage_ = storage;
        }

        public IEnumerable<string> GetEncodedStrings()
        {
            var addressLength = storage_.HighestAddress > 0xFFFFFF ? 4 : storage_.HighestAddress > 0xFFFF ? 3 : 2;

            yield return Record('0', 2, 0, Encoding.ASCII.GetBytes("flash"));
            foreach (var record in storage_.GetRecords(RecordSize))
            {
                yield return Record((char)('0' + addressLength - 1), addressLength, record.Key, record.Value);
            }
            yield return Record((char)('0' + 11 - addressLength), addressLength, 0, new byte[0]);
        }

        private static string Record(char type, int addressLength, ulong address, byte[] data)
        {
            var bytes = new List<byte> { (byte)(addressLength + data.Length + 1) };
            for (var i = addressLength - 1; i >= 0; i--)
            {
                bytes.Add((byte)(address >> (8 * i)));
            }
            bytes.AddRange(data);
            bytes.Add((byte)~bytes.Sum());

            var sb = new StringBuilder("S").Append(type);
            foreach (var b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.Append("\r\n").ToString();
        }
    }
}
