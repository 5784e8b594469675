using System;
using System.IO;

namespace Calvoro.PT.Core
{
    public static class ParserFactory
    {
        /// <summary>
        /// The parser for an image file by its extension: .hex (Intel HEX) or .mot (S-record).
        /// </summary>
        public static IParser CreateParser(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".hex":
                    return new HexFileParser();
                case ".mot":
                    return new MotFileParser();
                default:
                    throw new ArgumentException($"File \"{Path.GetFileName(fileName)}\" is not supported. Please, choose a .hex or .mot file.");
            }
        }
    }
}
