// Stand-in for the Programming Box's own serial bootloader (the LPC ISP boot code in the box's
// microcontroller), which the tool's IBProgrammer (Calvoro.PT.Core/src/IBProgrammer.cs) talks to
// when it upgrades the box's firmware. Written only from what IBProgrammer sends and expects, and
// from how GPIO.cs (Calvoro.PT.Transport/src/CP210x/GPIO.cs) resets the box into it.
//
// The tool ends every line it writes with "\n\r"; this bootloader ends its lines with "\r\n".
// Echo is on (IBProgrammer never turns it off): every line received after '?' is sent back before
// the answer. Commands answer a decimal return code, 0 for success.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PbBox
{
    public class LpcBootloader
    {
        // Latch pins as GPIO.cs drives them (Pins in DataStructures.cs): GPIO_1 is the box's reset
        // line, low = held in reset; GPIO_0 is the boot select line, sampled when reset is released:
        // low = start the bootloader, high = start the firmware.
        const int BootSelectPin = 0x0001;  // GPIO_0
        const int ResetPin = 0x0002;       // GPIO_1

        // The part this box's bootloader reports: id 0x0402FF25, 500 KB of flash in 27 sectors
        // (8 of 4 KB, 14 of 32 KB, 5 of 4 KB) from address 0, and 32 KB of RAM from 0x40000000, of
        // which the first 512 bytes are the boot code's. Firmware memory past the sectors is unused.
        static readonly int[] sectorSizes = {
            4096, 4096, 4096, 4096, 4096, 4096, 4096, 4096,
            32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768, 32768,
            4096, 4096, 4096, 4096, 4096
        };
        const uint PartId = 0x0402FF25;
        const long RamStart = 0x40000000;
        const int RamSize = 32 * 1024;
        const int RamUserOffset = 0x200;
        const string UnlockCode = "23130";
        const int BootCodeMajor = 1, BootCodeMinor = 0;
        const int LinesPerChecksum = 20;

        // Return codes.
        const int CmdSuccess = 0, InvalidCommand = 1, SrcAddrError = 2, DstAddrError = 3,
            SrcAddrNotMapped = 4, DstAddrNotMapped = 5, CountError = 6, InvalidSector = 7,
            SectorNotPrepared = 9, ParamError = 12, AddrError = 13, AddrNotMapped = 14,
            CmdLocked = 15, InvalidCode = 16;

        enum State { AwaitQuestionMark, AwaitSynchronized, AwaitFrequency, Command, Data }

        readonly byte[] firmware_;
        readonly byte[] ram_ = new byte[RamSize];
        readonly int[] sectorStarts_;
        readonly bool[] prepared_;
        readonly StringBuilder line_ = new StringBuilder();
        State state_ = State.AwaitQuestionMark;
        bool unlocked_;

        // Write to RAM in progress: where, how much, how much arrived, and the current group of
        // lines (up to 20) that the next checksum line covers.
        long dataAddress_;
        int dataCount_, dataReceived_, groupStart_, groupLines_;
        long groupSum_;

        public LpcBootloader(byte[] firmware)
        {
            firmware_ = firmware;
            // The sectors that fit in the firmware memory given, with one start past the last.
            var starts = new List<int> { 0 };
            foreach (var size in sectorSizes)
            {
                if (starts[^1] + size > firmware.Length)
                {
                    break;
                }
                starts.Add(starts[^1] + size);
            }
            sectorStarts_ = starts.ToArray();
            prepared_ = new bool[sectorStarts_.Length - 1];
            Array.Fill(ram_, (byte)0xFF);
        }

        /// <summary>
        /// Whether the box, let out of reset with this latch, starts its bootloader: reset (GPIO_1)
        /// high with boot select (GPIO_0) low. Only the latch at the moment reset goes from low to
        /// high counts, and the choice holds until the next reset: GPIO.cs raises GPIO_0 again after
        /// the reset, so entering and leaving programming mode both end at 0xFFFF (also what a
        /// missing latch file means).
        /// </summary>
        public static bool IsBootMode(int latch)
        {
            return (latch & ResetPin) != 0 && (latch & BootSelectPin) == 0;
        }

        /// <summary>
        /// Takes the raw bytes the tool wrote and gives back the raw bytes the bootloader answers.
        /// A line cut between calls is kept until its end arrives.
        /// </summary>
        public byte[] Receive(byte[] data)
        {
            var output = new StringBuilder();
            foreach (var b in data)
            {
                var c = (char)b;
                if (state_ == State.AwaitQuestionMark)
                {
                    // Before synchronisation only '?' counts.
                    if (c == '?')
                    {
                        output.Append("Synchronized\r\n");
                        state_ = State.AwaitSynchronized;
                        line_.Clear();
                    }
                    continue;
                }
                if (c == '\r' || c == '\n')
                {
                    if (line_.Length > 0)
                    {
                        var line = line_.ToString();
                        line_.Clear();
                        output.Append(line).Append("\r\n");
                        HandleLine(line, output);
                    }
                    continue;
                }
                line_.Append(c);
            }
            return Encoding.ASCII.GetBytes(output.ToString());
        }

        void HandleLine(string line, StringBuilder output)
        {
            switch (state_)
            {
                case State.AwaitSynchronized:
                    if (line == "Synchronized")
                    {
                        output.Append("OK\r\n");
                        state_ = State.AwaitFrequency;
                    }
                    else
                    {
                        state_ = State.AwaitQuestionMark;
                    }
                    break;
                case State.AwaitFrequency:
                    // The crystal frequency in kHz.
                    if (uint.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    {
                        output.Append("OK\r\n");
                        state_ = State.Command;
                    }
                    break;
                case State.Data:
                    HandleDataLine(line, output);
                    break;
                default:
                    HandleCommand(line, output);
                    break;
            }
        }

        void HandleCommand(string line, StringBuilder output)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                Answer(output, InvalidCommand);
                return;
            }
            var args = new long[parts.Length - 1];
            for (var i = 1; i < parts.Length; i++)
            {
                if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out args[i - 1]))
                {
                    Answer(output, ParamError);
                    return;
                }
            }

            int code;
            switch (parts[0])
            {
                case "U" when args.Length == 1:
                    unlocked_ = parts[1] == UnlockCode;
                    code = unlocked_ ? CmdSuccess : InvalidCode;
                    break;
                case "K" when args.Length == 0:
                    output.Append(CmdSuccess).Append("\r\n").Append(BootCodeMajor).Append("\r\n").Append(BootCodeMinor).Append("\r\n");
                    return;
                case "J" when args.Length == 0:
                    output.Append(CmdSuccess).Append("\r\n").Append(PartId).Append("\r\n");
                    return;
                case "W" when args.Length == 2:
                    code = WriteToRam(args[0], args[1]);
                    break;
                case "P" when args.Length == 2:
                    code = Prepare(args[0], args[1]);
                    break;
                case "E" when args.Length == 2:
                    code = Erase(args[0], args[1]);
                    break;
                case "C" when args.Length == 3:
                    code = CopyRamToFlash(args[0], args[1], args[2]);
                    break;
                default:
                    // A known command with the wrong number of parameters, or an unknown one.
                    code = parts[0].Length == 1 && "UKJWPEC".Contains(parts[0][0]) ? ParamError : InvalidCommand;
                    break;
            }
            Answer(output, code);
        }

        static void Answer(StringBuilder output, int code)
        {
            output.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        }

        int WriteToRam(long address, long count)
        {
            if (address % 4 != 0)
            {
                return AddrError;
            }
            if (address < RamStart + RamUserOffset || address >= RamStart + RamSize)
            {
                return AddrNotMapped;
            }
            if (count <= 0 || count % 4 != 0 || address + count > RamStart + RamSize)
            {
                return CountError;
            }
            dataAddress_ = address;
            dataCount_ = (int)count;
            dataReceived_ = groupStart_ = groupLines_ = 0;
            groupSum_ = 0;
            state_ = State.Data;
            return CmdSuccess;
        }

        /// <summary>
        /// A uuencoded line until the data or a group of 20 lines is complete, then the decimal sum
        /// of that group's bytes: OK when it matches; RESEND, and the group is taken again, when not.
        /// </summary>
        void HandleDataLine(string line, StringBuilder output)
        {
            if (groupLines_ == LinesPerChecksum || dataReceived_ == dataCount_)
            {
                if (long.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out var sum) && sum == groupSum_)
                {
                    output.Append("OK\r\n");
                    groupStart_ = dataReceived_;
                    if (dataReceived_ == dataCount_)
                    {
                        state_ = State.Command;
                    }
                }
                else
                {
                    output.Append("RESEND\r\n");
                    dataReceived_ = groupStart_;
                }
                groupLines_ = 0;
                groupSum_ = 0;
                return;
            }

            var bytes = UuDecodeLine(line);
            var n = Math.Min(bytes.Length, dataCount_ - dataReceived_);
            var ramOffset = (int)(dataAddress_ - RamStart) + dataReceived_;
            for (var i = 0; i < n; i++)
            {
                ram_[ramOffset + i] = bytes[i];
                groupSum_ += bytes[i];
            }
            dataReceived_ += n;
            groupLines_++;
        }

        /// <summary>
        /// The first character gives the byte count, then each 4 characters carry 3 bytes, 6 bits
        /// each as (character - 0x20) &amp; 0x3F, so ' ' and '`' both mean 0.
        /// </summary>
        static byte[] UuDecodeLine(string line)
        {
            var count = (line[0] - 0x20) & 0x3F;
            var result = new List<byte>(count);
            for (var pos = 1; result.Count < count; pos += 4)
            {
                var bits = 0;
                for (var k = 0; k < 4; k++)
                {
                    var ch = pos + k < line.Length ? line[pos + k] : ' ';
                    bits = (bits << 6) | ((ch - 0x20) & 0x3F);
                }
                for (var k = 2; k >= 0 && result.Count < count; k--)
                {
                    result.Add((byte)(bits >> (8 * k)));
                }
            }
            return result.ToArray();
        }

        bool ValidSectors(long start, long end)
        {
            return start >= 0 && start <= end && end < prepared_.Length;
        }

        int Prepare(long start, long end)
        {
            if (!ValidSectors(start, end))
            {
                return InvalidSector;
            }
            for (var s = start; s <= end; s++)
            {
                prepared_[s] = true;
            }
            return CmdSuccess;
        }

        /// <summary>
        /// Erased flash reads 0xFF. Prepare is used up by an erase or a copy.
        /// </summary>
        int Erase(long start, long end)
        {
            if (!unlocked_)
            {
                return CmdLocked;
            }
            if (!ValidSectors(start, end))
            {
                return InvalidSector;
            }
            for (var s = start; s <= end; s++)
            {
                if (!prepared_[s])
                {
                    return SectorNotPrepared;
                }
            }
            Array.Fill(firmware_, (byte)0xFF, sectorStarts_[start], sectorStarts_[end + 1] - sectorStarts_[start]);
            Array.Clear(prepared_);
            return CmdSuccess;
        }

        /// <summary>
        /// Writes count bytes of RAM into the firmware memory. Programming flash only clears bits,
        /// so what was not erased keeps its zeros.
        /// </summary>
        int CopyRamToFlash(long flashAddress, long ramAddress, long count)
        {
            if (!unlocked_)
            {
                return CmdLocked;
            }
            if (flashAddress % 256 != 0)
            {
                return DstAddrError;
            }
            if (flashAddress < 0 || flashAddress + count > sectorStarts_[^1])
            {
                return DstAddrNotMapped;
            }
            if (ramAddress % 4 != 0)
            {
                return SrcAddrError;
            }
            if (ramAddress < RamStart + RamUserOffset || ramAddress + count > RamStart + RamSize)
            {
                return SrcAddrNotMapped;
            }
            if (count != 256 && count != 512 && count != 1024 && count != 4096)
            {
                return CountError;
            }
            for (var s = 0; s < prepared_.Length; s++)
            {
                if (sectorStarts_[s] < flashAddress + count && sectorStarts_[s + 1] > flashAddress && !prepared_[s])
                {
                    return SectorNotPrepared;
                }
            }
            for (var i = 0; i < count; i++)
            {
                firmware_[flashAddress + i] &= ram_[ramAddress - RamStart + i];
            }
            Array.Clear(prepared_);
            return CmdSuccess;
        }
    }
}
