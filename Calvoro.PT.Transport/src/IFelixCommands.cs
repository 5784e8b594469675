/*
 * Contract for sending instructions, images, bootloader and external flash data to a device,
 * reading instructions back by page, committing, checking the commit and erasing.
 */
using System;

namespace Calvoro.PT.Transport
{
    public interface IFelixCommands
    {
        void DownloadInstr(UInt32 page,string data);
        int UploadInstr(UInt32 page, out string data);
        void DownloadImage(int adr, string data);
        void DownloadBootloader(int adr, string data);
        void DownloadExtFlash(int adr, string data);
        void Commit(string data);
        UInt32 CheckCommit();
        void Erase();

    }
}
