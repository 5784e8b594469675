using log4net;
using Calvoro.PT.Transport;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Calvoro.PT.Core
{
    public class LixFile
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string LixFileName { get; private set; }

        public List<LixFileTargetEntry> Targets { get; private set; }

        /// <summary>
        /// Initialises the .lix file. Checks crc of all the files in the archive. Reads all the target entries (felix)
        /// </summary>
        /// <param name="fileName">path of the file to preview/verify</param>
        public LixFile(string fileName, int guiVersionMajor, int guiVersionMinor)
        {
            LixFileName = fileName;

            using (ZipArchive zip = ZipFile.OpenRead(LixFileName))
            {
                foreach (var ent in zip.Entries)
                {
                    // Zero-length entries, such as folder entries, are not CRC-checked.
                    if (ent.Length != 0)
                    {
                        uint crc = ent.Crc32;
                        uint crcComputed = 0;
                        // The CRC is computed over the decompressed stream, so it is compared with
                        // the Crc32 stored in the zip header for the uncompressed data.
                        using (Stream stream = ent.Open())
                            crcComputed = IEEEPolynomialCRC.Compute(stream);

                        // The first mismatch aborts, so Targets is never set.
                        if (crc != crcComputed)
                            throw new IncorrectCrcException("Cannot open file. Entry " + ent.Name + " has incorrect CRC.");
                    }
                }

                // ToList runs every LixFileTargetEntry constructor while the archive is still
                // open; deferring it past the using block would read from a disposed archive. Only
                // names containing "felix" (case-sensitive) count, ordered by name.
                Targets = zip.Entries
                        .Where(t => t.Name.Contains("felix"))
                        .OrderBy(t => t.Name)
                        .Select(x => new LixFileTargetEntry(zip, LixFileName, x.Name, guiVersionMajor, guiVersionMinor))
                        .ToList();

                // Checked only after all entries are built, so a faulty entry throws first. Up to
                // three targets pass, and zero is accepted.
                if (Targets.Count > 3)
                {
                    throw new LixFileVersionException("This lix file is containing too many targets. Maximum target number is 3.");
                }
            }
        }

        /// <summary>
        /// Initialises the .lix file. Checks crc of all the files in the archive. Reads all the target entries (felix)
        /// </summary>
        /// <param name="fileName">path of the file to preview/verify</param>
        public LixFile(string fileName) : this(fileName, CoreLogic.GuiVersionMajor, CoreLogic.GuiVersionMinor) { }

        /// <summary>
        /// Represents a block of data to be overwritten
        /// </summary>
        public struct OverwriteRecord
        {
            /// <summary>
            /// Gets or sets the address from which the data should be overwritten.
            /// </summary>
            public UInt64 Address { get; set; }
            /// <summary>
            /// Gets or sets the data that should be written.
            /// </summary>
            public string Data { get; set; }
            /// <summary>
            /// Gets or sets the number of times the "Data" should be written.
            /// </summary>
            public int Repeat { get; set; }
        }

        public class LixConfData
        {
            public string Vect { get; set; }

            public string Stat { get; set; }
            
            public string Ucfg1 { get; set; }

            public string Ucfg2 { get; set; }
        }
    }
}
