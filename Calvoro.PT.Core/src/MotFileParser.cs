using System;
using System.Globalization;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Reads Motorola S-record (.mot) text into an IDataStorage: S1/S2/S3 data records with 2, 3
    /// and 4 address bytes; S0, S5 and S6 are skipped; S7/S8/S9 end the file.
    /// </summary>
    public class MotFileParser : IParser
    {
        public readonly bool DisableCRC;

        public MotFileParser()
        {
            DisableCRC = CommandLineArgsManager.DisableCRC;
        }

        public void Parse(System.IO.StreamReader stream, IDataStorage data)
        {
            while (stream.Peek() >= 0)
            {
                var line = stream.ReadLine().Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != 'S' || line.Length < 10)
                {
                    throw new Exception("mot file error: every line should be an S-record");
                }

                // Count, address, data and checksum bytes; the count covers all but itself.
                var bytes = Utils.GetBinaryData(line.Substring(2));
                if (bytes[0] != bytes.Count - 1)
                {
                    throw new Exception("mot file error: wrong record length");
                }
                // The checksum is the ones' complement of the other bytes' sum, so all of them
                // together sum to 0xFF modulo 256.
                if (!DisableCRC && (bytes.Sum() & 0xFF) != 0xFF)
                {
                    throw new IncorrectCrcException("Incorrect record CRC");
                }

                var type = line[1];
                switch (type)
                {
                    case '1':
                    case '2':
                    case '3':
                        var addressLength = type - '0' + 1;
                        var address = ulong.Parse(line.Substring(4, addressLength * 2), NumberStyles.HexNumber);
                        data.AddRecord(bytes.GetRange(1 + addressLength, bytes.Count - 2 - addressLength).ToArray(), address);
                        break;
                    case '7':
                    case '8':
                    case '9':
                        return;
                    case '0':
                    case '5':
                    case '6':
                        break;
                    default:
                        throw new Exception("mot file error: wrong record type value");
                }
            }
            throw new Exception(".mot file error: No end record (S7, S8 or S9) was found!");
        }
    }
}
