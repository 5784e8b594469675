/*
 * Reads Intel HEX text line by line and checks each record's checksum unless the command-line
 * setting disables it. Data records are passed to an IDataStorage at their absolute address.
 * Extended segment (type 2) and extended linear (type 4) records set a base that is added to the
 * 16-bit address of each following data record. Parsing stops at the end-of-file record (type 1),
 * and running out of lines without one throws. ConvertToBin parses into a RecordsStorage, flattens
 * it into a byte list filled with PadByte, and keeps the lowest and highest addresses that the
 * storage reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using log4net;

namespace Calvoro.PT.Core
{
    public class HexFileParser : IParser
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Character positions within a record line ":LLAAAATT...", counted from the colon.
        /// </summary>
        private const int ByteCountOffset = 1;
        private const int ByteCountLength = 2;

        private const int AddressOffset = 3;
        private const int AddressLength = 4;

        private const int RecordTypeOffset = 7;
        private const int RecordTypeLength = 2;

        private const int DataOffset = 9;

        public readonly bool DisableCRC;


        /// <summary>
        /// Fill byte for gaps between records in ConvertToBin; 0xFF unless changed.
        /// </summary>
        public byte PadByte { get; set; }
        public ulong LowestAddress
        {
            get; private set;
        }

        public ulong HighestAddress
        {
            get; private set;
        }

        public HexFileParser()
        {
            PadByte = 0xFF;
            LowestAddress = 0;
            HighestAddress = 0;
            DisableCRC = CommandLineArgsManager.DisableCRC;
        }

        public void ConvertToBin(StreamReader stream, List<byte> outputBuffer)
        {
            var dataStorage = new RecordsStorage();
            Parse(stream, dataStorage);
            ulong lowestAddress = 0;
            ulong highestAddress = 0;
            dataStorage.GetBinaryBuffer(outputBuffer, ref lowestAddress, ref highestAddress, PadByte);
            LowestAddress = lowestAddress;
            HighestAddress = highestAddress;
        }

        public void Parse(StreamReader stream, IDataStorage data)
        {
            ulong address = 0;
            // Peek returns -1 only at end of stream, so the loop runs while characters remain.
            while (stream.Peek() >= 0)
            {
                var line = stream.ReadLine();

                if (!line.StartsWith(':'))
                {
                    throw new Exception("hex file error: every line should start with ':' symbol!");
                }

                // Eleven characters is the smallest record: colon, two count digits, four address
                // digits, two type digits and two checksum digits.
                if (line.Length < 11)
                {
                    throw new Exception("hex file error: too short line");
                }
                if (!DisableCRC)
                {
                    // The byte sum of the whole record, checksum included, must be 0 mod 256; for
                    // ":00000001FF" it is 0x01 + 0xFF = 0x100, whose low byte is 0.
                    if ((Utils.GetBinaryData(line.Substring(1)).Sum() & 0xFF) != 0)
                    {
                        throw new IncorrectCrcException("Incorrect record CRC");
                    }
                }

                var numBytes = byte.Parse(line.Substring(ByteCountOffset, ByteCountLength), NumberStyles.HexNumber);
                var recordAddress = ushort.Parse(line.Substring(AddressOffset, AddressLength), NumberStyles.HexNumber);

                var recordType = byte.Parse(line.Substring(RecordTypeOffset, RecordTypeLength), NumberStyles.HexNumber);
                switch (recordType)
                {
                    case 0:
                        // The payload is numBytes * 2 hex digits starting after the type field.
                        var payload = Utils.GetBinaryData(line.Substring(DataOffset, numBytes * 2));
                        data.AddRecord(payload.ToArray(), address + recordAddress);
                        break;
                    case 1:
                        return;
                    case 2:
                        log.Info(numBytes);
                        if (numBytes != 2)
                        {
                            throw new Exception("hex file error: wrong length of extended segment adress record data");
                        }
                        // Example: data "1000" gives 0x1000, shifted left by 4 to a base of
                        // 0x10000.
                        address = ulong.Parse(line.Substring(DataOffset, numBytes * 2), NumberStyles.HexNumber);
                        address <<= 4;
                        break;
                    case 4:
                        if (numBytes != 2)
                        {
                            throw new Exception("hex file error: wrong length of extended segment adress record data");
                        }
                        // Example: data "0800" gives 0x0800, shifted left by 16 to a base of
                        // 0x08000000.
                        address = ulong.Parse(line.Substring(DataOffset, numBytes * 2), NumberStyles.HexNumber);
                        address <<= 16;
                        break;
                    default:
                        throw new Exception("hex file error: wrong record type value");
                    // ignore start segment adress and linear execution adress records,
                    // since we not going to use segmentation
                    case 3:
                    // Types 3 and 5 are accepted and ignored.
                    case 5:
                        break;
                }
            }
            // Reached only when the stream ends before a type 1 record.
            throw new Exception(".hex file error: No end of file record was found!");
        }
    }

}
