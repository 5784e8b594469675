/*
 * Contract for reading a device's version fields and switching it to faster communication.
 */
using System;

namespace Calvoro.PT.Transport
{
    public interface IIB30Commands
    {
        void GetVersion(out UInt32 comp, out UInt32 id, out UInt32 major, out UInt32 minor, out UInt32 fwmajor, out UInt32 fwminor, out UInt32 protmajor, out UInt32 protminor);
        void SetFastCommunication();
    }
}
