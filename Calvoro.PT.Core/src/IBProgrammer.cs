/*
 * Programs a device over a serial link with its bootloader's text commands. Program runs
 * ProgramImpl, which embeds a checksum word in the image, synchronizes and unlocks, reads the part
 * ID and maps it to a row of lpcDeviceTypes, then downloads. Any failure is wrapped in
 * IBProgrammerException. The download walks sectors from the one holding the image end down toward
 * the offset. For flash targets it erases each sector, writes UU-encoded lines of data to RAM at
 * LpcRambase in chunks of up to MaxCopySize, and copies each chunk to flash. A running byte sum is
 * sent after every 20 lines and at the end of each RAM write, and a RESEND reply replays the
 * buffered lines.
 */
using Calvoro.PT.Transport;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Program wraps every failure in this type, keeping the cause as the inner exception.
    /// </summary>
    class IBProgrammerException : Exception
    {
        public IBProgrammerException(string message) : base(message) { }
        public IBProgrammerException(string message, Exception innerExc) : base(message, innerExc) { }
    }

    /// <summary>
    /// Raised by SendCommandAndConfirm when a reply contains RESEND; the checksum senders catch it
    /// and replay the buffered lines.
    /// </summary>
    class WrongCrcException : IBProgrammerException
    {
        public WrongCrcException() : base("Incorrect CRC") { }
        public WrongCrcException(string message, Exception innerExc) : base(message, innerExc) { }
    }

    public class IBProgrammer
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each entry is a sector size in bytes, in order from the start of flash, so the sum of
        /// the first n entries is the start address of sector n.
        /// </summary>
        static readonly int[] _sectorTable210X = new int[] {
            8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192
        };

        static readonly int[] _sectorTable2103 = new int[] {
            4096, 4096, 4096, 4096, 4096, 4096, 4096, 4096
        };

        static readonly int[] _sectorTable211X = new int[] {
            8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192
        };

        /// <summary>
        /// Here sectors 0 to 7 are 8192 bytes each, so sector 8 starts at 65536 and is itself 65536
        /// bytes long.
        /// </summary>
        static readonly int[] _sectorTable212X = new int[] {
            8192, 8192, 8192, 8192, 8192, 8192, 8192, 8192, 65536, 65536, 8192, 8192, 8192, 8192, 8192, 8192, 8192
        };

        static readonly int[] _sectorTable213X = new int[] {
            4096, 4096, 4096, 4096, 4096, 4096, 4096, 4096, 32768, 32768, 32768, 32768, 32768, 32768,
            32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 4096, 4096, 4096, 4096, 4096
        };

        /// <summary>
        /// DownloadProgram raises this without a null check, so a handler must be attached before
        /// Program is called. The values run from 0 to 100.
        /// </summary>
        public event Action<int> OnProgrammingProgress;

        /// <summary>
        /// Reply text expected for accepted commands; replies are matched with Contains.
        /// </summary>
        private const string Ack = "0";
        /// <summary>
        /// An offset at or above this switches to RAM mode: no prepare, erase or copy commands are
        /// sent, and the device row is switched to a single-sector table.
        /// </summary>
        private const int LpcRamstart = 0x40000000;
        /// <summary>
        /// RAM address each chunk is written to before the copy to flash.
        /// </summary>
        private const int LpcRambase = 0x40000200;
        private const int BlockLength = 45; //prefered UUEncoded block length due to NXP documentation

        /// <summary>
        /// Single-entry table used in RAM mode; DownloadProgram overwrites its one entry with the
        /// device's MaxCopySize. It is static, so every instance shares it.
        /// </summary>
        static readonly int[] SectorTableRam = new int[]
        {
            /* flash shadow for copy ram stamm*/
            65000
        };

        /// <summary>
        /// Flash and RAM sizes are in kilobytes, as the RAMSize * 1024 in DownloadProgram shows.
        /// FlashSectors caps the sector index that may be written, and MaxCopySize caps the bytes
        /// per RAM write and flash copy.
        /// </summary>
        private class LpcDeviceType
        {
            public uint Id { get; set; }
            public int Product { get; set; }
            public uint FlashSize { get; set; }
            public uint RAMSize { get; set; }
            public uint FlashSectors { get; set; }
            public uint MaxCopySize { get; set; }
            public int[] SectorTable { get; set; }

            public LpcDeviceType(uint id, int product, uint flashSize, uint ramSize, uint flashSectors, uint maxCopySize, int[] sectorTable)
            {
                Id = id;
                Product = product;
                FlashSize = flashSize;
                RAMSize = ramSize;
                FlashSectors = flashSectors;
                MaxCopySize = maxCopySize;
                SectorTable = sectorTable;
            }
        }

        /// <summary>
        /// Row 0 is a placeholder that DetectDevice treats as "not found". The rows belong to this
        /// instance, so the RAM-mode changes made by DownloadProgram persist for later calls on the
        /// same object.
        /// </summary>
        private readonly LpcDeviceType[] lpcDeviceTypes = new LpcDeviceType[]
        {
            // id           prod    flash   ram     sectors maxCopy sectortabs

            new LpcDeviceType(0x00000000,      0,     0,     0,   0,      0, _sectorTable2103),
            new LpcDeviceType(0x0004FF11,   2103,    32,     8,   8,   4096, _sectorTable2103),
            new LpcDeviceType(0xFFF0FF12,   2104,   128,    16,  15,   8192, _sectorTable210X),
            new LpcDeviceType(0xFFF0FF22,   2105,   128,    32,  15,   8192, _sectorTable210X),
            new LpcDeviceType(0xFFF0FF32,   2106,   128,    64,  15,   8192, _sectorTable210X),
            new LpcDeviceType(0x0101FF12,   2114,   128,    16,  15,   8192, _sectorTable211X),
            new LpcDeviceType(0x0201FF12,   2119,   128,    16,  15,   8192, _sectorTable211X),
            new LpcDeviceType(0x0101FF13,   2124,   256,    16,  17,   8192, _sectorTable212X),
            new LpcDeviceType(0x0201FF13,   2129,   256,    16,  17,   8192, _sectorTable212X),
            new LpcDeviceType(0x0002FF01,   2131,    32,     8,   8,   4096, _sectorTable213X),
            new LpcDeviceType(0x0002FF11,   2132,    64,    16,   9,   4096, _sectorTable213X),
            new LpcDeviceType(0x0002FF12,   2134,   128,    16,  11,   4096, _sectorTable213X),
            new LpcDeviceType(0x0002FF23,   2136,   256,    32,  15,   4096, _sectorTable213X),
            new LpcDeviceType(0x0002FF25,   2138,   512,    32,  27,   4096, _sectorTable213X),
            new LpcDeviceType(0x0402FF01,   2141,    32,     8,   8,   4096, _sectorTable213X),
            new LpcDeviceType(0x0402FF11,   2142,    64,    16,   9,   4096, _sectorTable213X),
            new LpcDeviceType(0x0402FF12,   2144,   128,    16,  11,   4096, _sectorTable213X),
            new LpcDeviceType(0x0402FF23,   2146,   256,    40,  15,   4096, _sectorTable213X),
            new LpcDeviceType(0x0402FF25,   2148,   512,    40,  27,   4096, _sectorTable213X),
            new LpcDeviceType(0x0301FF13,   2194,   256,    16,  17,   8192, _sectorTable212X),

            new LpcDeviceType(0x0301FF12,   2210,     0,    16,   0,   8192, _sectorTable211X),
            new LpcDeviceType(0x0401FF12,   2212,   128,    16,  15,   8192, _sectorTable211X),
            new LpcDeviceType(0x0601FF13,   2214,   256,    16,  17,   8192, _sectorTable212X),
            new LpcDeviceType(0x0401FF13,   2292,   256,    16,  17,   8192, _sectorTable212X),
            new LpcDeviceType(0x0501FF13,   2294,   256,    16,  17,   8192, _sectorTable212X),
            new LpcDeviceType(0x0603FB02,   2364,   128,    34,  11,   4096, _sectorTable213X),
            new LpcDeviceType(0x0603FB23,   2366,   256,    58,  15,   4096, _sectorTable213X),
            new LpcDeviceType(0x0603FB25,   2368,   512,    58,  27,   4096, _sectorTable213X),
            new LpcDeviceType(0x0703FF25,   2378,   512,    58,  27,   4096, _sectorTable213X),
            new LpcDeviceType(0x0503FF35,   2458,   512,    98,  27,   4096, _sectorTable213X),
            new LpcDeviceType(0x0603FF35,   2468,   512,    98,  27,   4096, _sectorTable213X)
        };

        /// <summary>
        /// Always true here, so every line sent is expected to come back as an echo, which is read
        /// and either checked or discarded.
        /// </summary>
        private bool echoEnabled_ = true;
        /// <summary>
        /// Keeps the lines sent since the last checksum, to replay on RESEND; 20 matches the number
        /// of lines after which ProgramBlock sends a checksum.
        /// </summary>
        readonly SimpleRingBuffer<string> lastSentBlock = new SimpleRingBuffer<string>(20);
        readonly IDriver serialPort_;

        public IBProgrammer(IDriver serialPort)
        {
            serialPort_ = serialPort;
        }

        /// <summary>
        /// binaryContent is changed in place: checksum bytes 20 to 23 are overwritten and
        /// WriteToRAM may append 0xFF padding.
        /// </summary>
        public void Program(List<byte> binaryContent, ulong offset, ulong length)
        {
            try
            {
                ProgramImpl(binaryContent, offset, length);
            }
            catch (Exception e)
            {
                throw new IBProgrammerException("IB programming failed: " + e.Message, e);
            }
            log.Info("Done!");
        }

        /// <summary>
        /// The checksum is embedded before any serial traffic, so a buffer shorter than 32 bytes
        /// throws before the device is touched.
        /// </summary>
        void ProgramImpl(List<byte> binaryContent, ulong offset, ulong length)
        {
            log.Info("Embedding checksum...");
            EmbedCheckSum(binaryContent);

            log.Info("Validating connection...");
            Validate();

            log.Info("Detecting device type...");
            var detectedDevice = DetectDevice();

            log.Info("Downloading program...");
            DownloadProgram(binaryContent, offset, length, detectedDevice);
        }

        /// <summary>
        /// Treats bytes 0 to 31 as eight little-endian 32-bit words. It zeroes word 5 (bytes 20 to
        /// 23) and stores there the negated sum of all eight, so the words add to 0 mod 2^32.
        /// Example: if the other words sum to 0x100, word 5 becomes 0xFFFFFF00. The int arithmetic
        /// wraps on overflow, which keeps the result correct mod 2^32. The offset argument plays no
        /// part here.
        /// </summary>
        void EmbedCheckSum(List<byte> binaryContent)
        {
            var sum = 0;
            for (var i = 0; i < 4; i++)
            {
                binaryContent[i + 20] = 0;
            }

            var j = 0;
            while (j < 32)
            {
                sum += binaryContent[j++];
                sum += binaryContent[j++] << 8;
                sum += binaryContent[j++] << 16;
                sum += binaryContent[j++] << 24;
            }

            sum = -sum;

            for (var i = 0; i < 4; i++)
            {
                binaryContent[i + 20] = (byte)(sum >> (8 * i));
            }
        }

        void DownloadProgram(List<byte> data, ulong offset, ulong length, int detectedDevice)
        {
            // The requested range must lie inside the buffer.
            if (offset + length > (ulong)data.Count)
            {
                throw new IBProgrammerException("Wrong offset and/or length");
            }

            OnProgrammingProgress(0);

            if (offset >= LpcRamstart)
            {
                lpcDeviceTypes[detectedDevice].FlashSectors = 0x01;
                // Example: RAMSize 16 gives 16 * 1024 - 512 = 15872 bytes, used as both the single
                // sector's size and the largest copy.
                lpcDeviceTypes[detectedDevice].MaxCopySize = lpcDeviceTypes[detectedDevice].RAMSize * 1024 - 512;
                lpcDeviceTypes[detectedDevice].SectorTable = SectorTableRam;
                SectorTableRam[0] = (int)lpcDeviceTypes[detectedDevice].MaxCopySize;
            }

            var endAddress = offset + length - 1;

            var sector = (ulong)(lpcDeviceTypes[detectedDevice].SectorTable.Length - 1);
            // Total size minus the last sector's size is the last sector's start address; for 8
            // sectors of 4096 this is 32768 - 4096 = 28672.
            var sectorStart = (ulong)(lpcDeviceTypes[detectedDevice].SectorTable.Sum() - lpcDeviceTypes[detectedDevice].SectorTable[sector]);

            // Steps down until the sector holding endAddress is found. With offset 0 and length
            // 10000 (end 9999) on that table, the start drops from 28672 by 4096 each step to
            // 8192, which gives sector 2.
            while (sectorStart > endAddress)
            {
                --sector;
                sectorStart -= (ulong)lpcDeviceTypes[detectedDevice].SectorTable[sector];
            }

            var sectorLength = (ulong)0;

            // i is unsigned, so after sector 0 it wraps to a huge value; the (long)i >= 0 test
            // sees -1 and ends the loop. The sectorStart test runs before sectorStart moves down,
            // so it checks the start of the sector just handled.
            for (var i = sector; (sectorStart >= offset) && ((long)i >= 0); --i)
            {
                // Tables can list more sectors than a part has; for example a 2131 row uses a
                // 27-entry table but allows only 8 sectors.
                if (i >= lpcDeviceTypes[detectedDevice].FlashSectors)
                {
                    throw new Exception("Program is too large; running out of flash sectors");
                }
                if (offset < LpcRamstart)
                {
                    // For flash, each sector is prepared and erased before any of its chunks is
                    // written.
                    SendCommandAndConfirm("P " + i + " " + i, Ack, string.Format("Prepare sectors {0} {0} for writing", i));
                    SendCommandAndConfirm("E " + i + " " + i, Ack, string.Format("Erase sectors {0} {0}", i));
                }

                // This sector's length in bytes.
                sectorLength = (ulong)(lpcDeviceTypes[detectedDevice].SectorTable[(int)i]);
                // The first pass keeps the start found by the search, and each later pass steps
                // down by this sector's size.
                if (i != sector)
                {
                    sectorStart -= sectorLength;
                }

                // sector + 1 is the number of sectors being walked, used only to scale progress.
                DownloadSector(data, i, sectorStart, sectorLength, offset, length, detectedDevice, sector + 1);
            }
        }

        /// <summary>
        /// Sends one sector in chunks of up to MaxCopySize bytes. For flash targets, chunks made
        /// only of 0xFF bytes are skipped.
        /// </summary>
        void DownloadSector(List<byte> data, ulong sector, ulong sectorStart, ulong sectorLength, ulong offset, ulong length, int detectedDevice, ulong totalSectors)
        {
            // Clips the last sector to the image end, offset plus length.
            if (sectorLength > offset + length - sectorStart)
            {
                // Example: start 8192, offset 0, length 10000 gives 10000 - 8192 = 1808 bytes.
                sectorLength = offset + length - sectorStart;
            }

            GetSectorProgressBorders(sector, totalSectors, out var progressStart, out var progressEnd, out var progressDelta);

            ulong total = 0;
            while (total < sectorLength)
            {
                var copyLength = Math.Min(sectorLength - total, lpcDeviceTypes[detectedDevice].MaxCopySize);
                var allFf = (byte)0xff;
                for (var k = 0UL; k < copyLength; k++)
                {
                    // ANDing every byte leaves 0xFF only if each byte is 0xFF.
                    allFf &= data[(int)(sectorStart + total + k)];
                }

                if (allFf == 0xFF && offset < LpcRamstart)
                {
                    log.Info("Skip programming block of all 0xFFs ...");
                }
                else
                {
                    // Returns the RAM write length padded to a multiple of 12, which
                    // RoundCopyLength then rounds further.
                    ulong rawDataLength = WriteToRAM(LpcRambase, data, sectorStart + total, copyLength, offset, length, (offset < LpcRamstart));

                    if (offset < LpcRamstart)
                    {
                        SendCommandAndConfirm("P " + sector + " " + sector, Ack, string.Format("Prepare sectors {0} {0} for writing", sector));
                        RoundCopyLength(ref rawDataLength, detectedDevice);
                        // Copy arguments in order: flash address, RAM address, byte count.
                        SendCommandAndConfirm("C " + (sectorStart + total) + " " + LpcRambase + " " + rawDataLength,
                                              Ack,
                                              string.Format("Copy RAM to Flash flashAdress:{0}, ramAdress:{1}, numberOfBytes:{2}",
                                                            (sectorStart + total),
                                                            LpcRambase,
                                                            rawDataLength));
                    }
                }
                total += copyLength;
                // Scales the chunk's share into this sector's progress range; for example 1808 of
                // 3616 bytes done gives progressStart plus half of progressDelta.
                OnProgrammingProgress(progressStart + (int)((double)total / sectorLength * progressDelta));
            }

            OnProgrammingProgress(progressEnd);
        }

        /// <summary>
        /// Pads the length to a multiple of 12, then extends the buffer with 0xFF so that every
        /// byte ProgramBlock reads exists. It sends the W command and streams lines through
        /// ProgramBlock. A trailing group of fewer than 20 lines gets its checksum here. Example:
        /// 1808 bytes become 1812.
        /// </summary>
        ulong WriteToRAM(int adress, List<byte> data, ulong dataOffset, ulong dataLength, ulong offset, ulong overalLength, bool runFromFlash)
        {
            while ((dataLength % 12) > 0)
            {
                ++dataLength;
            }

            // overalLength + offset - dataOffset is the count of bytes from dataOffset to the
            // image end; it is grown until the padded length fits.
            while (dataLength > overalLength + offset - dataOffset)
            {
                //if some zeros was allocated at the end, write them! 
                ++overalLength;
            }

            while ((offset + overalLength) > (ulong)data.Count)
            {
                data.Add(0xFF);
            }

            SendCommandAndConfirm("W " + adress + " " + dataLength, Ack, string.Format("Write to RAM address = {0}, length = {1}", adress, dataLength));

            var line = 0;
            var blockCRC = 0;
            ulong writtenBytes = 0;
            while (writtenBytes < dataLength)
            {
                var numPayloadBytes = ProgramBlock(data, dataOffset + writtenBytes, dataLength - writtenBytes, ref line, ref blockCRC, runFromFlash);
                writtenBytes += numPayloadBytes;
            }

            // A nonzero line count means lines were sent after the last in-loop checksum, so their
            // sum is still owed.
            if (line != 0)
            {
                try
                {
                    SendCommandAndConfirm(blockCRC.ToString(), "OK", "Write block CRC");
                }
                catch (WrongCrcException)
                {
                    ResendLastBlock(blockCRC);
                }

                lastSentBlock.Reset();
            }

            return dataLength;
        }

        /// <summary>
        /// Sends up to 180 bytes as at most four UU-encoded lines of 45 bytes each, and returns the
        /// bytes consumed. line and blockCrc carry over between calls, so a checksum is sent after
        /// every 20th line whichever call reaches it.
        /// </summary>
        ulong ProgramBlock(List<byte> data, ulong offset, ulong length, ref int line, ref int blockCrc, bool runFromFlash)
        {
            var res = new StringBuilder();

            var count = Math.Min(length, 180);  // NXP says max 45 bytes in uuencoded
            // Example: 100 bytes give ceil(100 / 45) = 3 lines of 45, 45 and 10 bytes.
            var lineCount = (ulong)Math.Ceiling(count / (double)BlockLength);

            var written = (ulong)0;
            for (var i = (ulong)0; i < lineCount; ++i)
            {
                // When not targeting flash, every read starts 512 bytes further into the buffer.
                var pos = runFromFlash ? (offset + (BlockLength * i)) : (offset + (BlockLength * i) + 512UL);
                var len = Math.Min(length - (BlockLength * i), BlockLength);

                res.Remove(0, res.Length);
                // Each line starts with its encoded byte count.
                res.Append((char)UUEncoding.EncodeByte((byte)len));

                // WriteToRAM makes the total a multiple of 12, and 45 and 180 are multiples of 3,
                // so len here is always a multiple of 3 and each 3-byte group is complete.
                for (var j = (ulong)0; j < len; j += 3)
                {
                    var block = data.GetRange((int)(pos + j), 3);
                    // The checksum is the plain sum of raw data bytes, sent later in decimal.
                    blockCrc += block.Sum();
                    // Packs three bytes big-endian into a 24-bit value, which is encoded as four
                    // characters.
                    var val = ((data[(int)(pos + j)] & 0xFF) << 16) |
                              ((data[(int)(pos + j + 1)] & 0xFF) << 8) |
                              (data[(int)(pos + j + 2)] & 0xFF);
                    res.Append(Encoding.ASCII.GetString(UUEncoding.EncodeBytes(val)));
                }

                var strToSend = res.ToString();
                serialPort_.Write(strToSend);
                lastSentBlock.Add(strToSend);
                Thread.Sleep(25);

                if (echoEnabled_)
                {
                    var echoResult = serialPort_.Read(10000);
                    // The echo must match the line exactly; any difference aborts programming.
                    if (echoResult != res.ToString())
                    {
                        throw new IBProgrammerException("Failed to write raw data");
                    }
                }

                ++line;
                written += len;

                // After 20 lines the accumulated sum is sent and "OK" is expected; on RESEND the
                // buffered lines are replayed first.
                if (line == 20)
                {
                    try
                    {
                        SendCommandAndConfirm(blockCrc.ToString(), "OK", "Write block CRC");
                    }
                    catch (WrongCrcException)
                    {
                        ResendLastBlock(blockCrc);
                    }

                    blockCrc = 0;
                    line = 0;

                    lastSentBlock.Reset();
                }
            }

            return written;
        }

        /// <summary>
        /// Rewrites every buffered line and discards its echo, then sends the same sum again; a
        /// second RESEND escapes as WrongCrcException.
        /// </summary>
        void ResendLastBlock(int expectedCrc)
        {
            var blocks = lastSentBlock.GetItems();
            foreach (var block in blocks)
            {
                serialPort_.Write(block);
                // With echo on, each replayed line comes back as well.
                if (echoEnabled_)
                {
                    serialPort_.Read(10000);
                }
            }

            SendCommandAndConfirm(expectedCrc.ToString(), "OK", "Write block CRC");
        }

        /// <summary>
        /// Rounds up to 512, 1024, 4096 or 8192 and caps the result at the device's MaxCopySize.
        /// Example: 1812 becomes 4096, which the 4096 cap of a 2103 row leaves unchanged.
        /// </summary>
        void RoundCopyLength(ref ulong copyLength, int detectedDevice)
        {
            if (copyLength <= 512)
            {
                copyLength = 512;
            }
            else if (copyLength <= 1024)
            {
                copyLength = 1024;
            }
            else if (copyLength <= 4096)
            {
                copyLength = 4096;
            }
            else
            {
                copyLength = 8192;
            }

            if (copyLength > lpcDeviceTypes[detectedDevice].MaxCopySize)
            {
                copyLength = lpcDeviceTypes[detectedDevice].MaxCopySize;
            }
        }

        int DetectDevice()
        {
            SendCommandAndConfirm("J", Ack, "Device detection command");
            // The ID line is parsed as a decimal number; a non-numeric reply throws.
            long detectedDeviceId = long.Parse(serialPort_.Read(10000));

            int detectedDevice = 0;
            for (var i = 0; i < lpcDeviceTypes.Length; i++)
            {
                if (lpcDeviceTypes[i].Id == detectedDeviceId)
                {
                    detectedDevice = i;
                    break;
                }
            }
            // Index 0 means no row matched, so an ID of 0 is rejected too.
            if (detectedDevice == 0)
            {
                throw new IBProgrammerException("Failed to identify the device type");
            }
            return detectedDevice;
        }
       
        void Validate()
        {
            Connect();

            // The unlock code must be accepted before the write and copy commands are used.
            SendCommandAndConfirm("U 23130", Ack, "Unlock command");

            // read bootcode version
            SendCommandAndConfirm("K", Ack, "Read bootcode command");
            
            // twice as it is designed to measure magnitude of boot code string size
            serialPort_.Read(10000);

            serialPort_.Read(10000);
        }

        /// <summary>
        /// Sends "?" until the reply contains "Synchronized", echoes "Synchronized" back, then
        /// sends "10000" as the frequency value, expecting "OK" each time.
        /// </summary>
        void Connect()
        {
            if (!DeviceReadyForProgramming())
            {
                throw new Exception("Device is not ready for programming");
            }
          
            SendCommandAndConfirm("Synchronized", "OK", "Synchronization");
            SendCommandAndConfirm("10000", "OK", "Set occilator frequence failed");
        }

        bool DeviceReadyForProgramming()
        {
            var res = false;
            // At most 10 probes; it returns false if none of them sees "Synchronized".
            for (var i = 0; i < 10 && !res; i++)
            {
                serialPort_.Write("?");

                var strResult = serialPort_.Read(10000);
                if (strResult.Contains("Synchronized"))
                {
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Writes the command, pauses, reads and discards the echo line, then reads the reply. A
        /// reply containing RESEND throws WrongCrcException; any other reply must contain
        /// confirmationStr.
        /// </summary>
        void SendCommandAndConfirm(string command, string confirmationStr, string commandDescribtion)
        {
            serialPort_.Write(command);

            Thread.Sleep(100);

            if (echoEnabled_)
            {
                Thread.Sleep(100);
                serialPort_.Read(10000);
            }

            var answer = serialPort_.Read(10000);

            if (answer.Contains("RESEND"))
            {
                throw new WrongCrcException();
            }

            if (!answer.Contains(confirmationStr))
            {
                throw new Exception(commandDescribtion + " failed");
            }
        }

        /// <summary>
        /// Sectors are sent from the highest index down, so the highest gets the first slice of 0
        /// to 100. Example with 3 sectors: sector 2 covers 0 to 33, sector 1 covers 33 to 66, and
        /// sector 0 covers 66 to 100.
        /// </summary>
        private static void GetSectorProgressBorders(ulong sector, ulong totalSectors, out int progressStart, out int progressEnd, out int progressDelta)
        {
            var startValue = (int)((double)(totalSectors - sector - 1) / totalSectors * 100);
            progressStart = startValue < 0 ? 0 : startValue;

            var endValue = (int)((double)(totalSectors - sector) / totalSectors * 100);
            progressEnd = endValue > 100 ? 100 : endValue;

            progressDelta = progressEnd - progressStart;
        }
    }
}
