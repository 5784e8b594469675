/*
 * Contract for programming a target: checking its type, comparing and erasing flash, flashing it,
 * reading flash back as string chunks and reading its hardware identity fields.
 */
using System;
using System.Collections.Generic;

namespace Calvoro.PT.Transport
{
    public interface IProgCommands
    {
        void VerifyType(out string expectedType, out string connectedType, out string id);
        void CompareImage(out int mismatchAddr);
        void Erase();
        void Flash();
        IEnumerable<string> UploadFlash(int adr, int len);
        void ReadHardwareId(out UInt32 target, out UInt32 mmcu_sw_number, out UInt32 mmcu_sw_version_major, out UInt32 mmcu_sw_version_minor,
                                               out UInt32 id_data_version, out UInt32 hardware_id, out UInt32 serial_nunber, out UInt32 po_number);
    }
}
