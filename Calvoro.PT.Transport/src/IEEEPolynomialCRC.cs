/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320) of a stream, from its current
 * position to its end. It uses a 256-entry lookup table built once by the static field
 * initializer.
 */
using System.IO;

namespace Calvoro.PT.Transport
{
    public static class IEEEPolynomialCRC
    {
        private static readonly uint[] _table = GenerateTable();

        public static uint Compute(Stream stream)
        {
            uint value = 0xffffffff;
            byte[] buffer = new byte[32768];

            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    value = (value >> 8) ^ _table[(value ^ buffer[i]) & 0xff];
                }
            }

            // The final inversion undoes the all-ones start, so an empty stream yields 0.
            return ~value;
        }

        private static uint[] GenerateTable()
        {
            uint[] table = new uint[256];

            for (uint i = 0; i < table.Length; i++)
            {
                uint value = i;

                for (int n = 0; n < 8; n++)
                {
                    // Eight shift-and-XOR rounds give the remainder for one byte value; entry 1
                    // becomes 0x77073096.
                    value = (value & 1) != 0 ? 0xedb88320 ^ (value >> 1) : (value >> 1);
                }

                table[i] = value;
            }

            return table;
        }
    }
}
