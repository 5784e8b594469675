namespace Calvoro.PT.Core
{
    /// <summary>
    /// UU-encoding as the LPC serial bootloader reads it: each 6-bit value becomes 0x20 + value,
    /// with 0 written as '`' (0x60) rather than a space.
    /// </summary>
    public static class UUEncoding
    {
        public static byte EncodeByte(byte value)
        {
            var v = value & 0x3F;
            return (byte)(v == 0 ? 0x60 : v + 0x20);
        }

        /// <summary>
        /// Encodes the low 24 bits of a value (three bytes, first byte highest) as four characters.
        /// </summary>
        public static byte[] EncodeBytes(int value)
        {
            return new byte[]
            {
                EncodeByte((byte)(value >> 18)),
                EncodeByte((byte)(value >> 12)),
                EncodeByte((byte)(value >> 6)),
                EncodeByte((byte)value)
            };
        }
    }
}
