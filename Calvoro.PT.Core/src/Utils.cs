using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Calvoro.PT.Core
{
    public static class Utils
    {
        /// <summary>
        /// Image address of the PB firmware's version: major at 0x100, minor at 0x101.
        /// </summary>
        public const int FirmwareVersionAddress = 0x100;

        /// <summary>
        /// Hex text to bytes, two digits a byte, e.g. "0A10" gives { 0x0A, 0x10 }.
        /// </summary>
        public static List<byte> GetBinaryData(string hexText)
        {
            if (hexText.Length % 2 != 0)
            {
                throw new FormatException("Odd number of hex digits: " + hexText);
            }
            var result = new List<byte>(hexText.Length / 2);
            for (var i = 0; i < hexText.Length; i += 2)
            {
                result.Add(byte.Parse(hexText.Substring(i, 2), NumberStyles.HexNumber));
            }
            return result;
        }

        /// <summary>
        /// Bytes as hex pairs separated by spaces, for the log.
        /// </summary>
        public static string PrintArray(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 3);
            foreach (var b in data)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The PB firmware version this tool expects: the two bytes at image address 0x100 (major)
        /// and 0x101 (minor) of the embedded pt.hex.
        /// </summary>
        public static void ReadFirmwareVersion(out int major, out int minor)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources.pt.hex"))
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                var parser = new HexFileParser();
                var image = new List<byte>();
                parser.ConvertToBin(reader, image);
                major = image[FirmwareVersionAddress - (int)parser.LowestAddress];
                minor = image[FirmwareVersionAddress + 1 - (int)parser.LowestAddress];
            }
        }
    }
}
