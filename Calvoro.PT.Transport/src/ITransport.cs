/*
 * Contracts for registering message callbacks by ID string and for getting the command set of each
 * device family.
 */
using System;

namespace Calvoro.PT.Transport
{
    public enum MessageID
    {
        /// <summary>
        /// All three names share the value 0, so ACK and MsgID_Progress are aliases of AckMsgID.
        /// </summary>
        AckMsgID,
        ACK = AckMsgID,
        MsgID_Progress = AckMsgID
    }

    public interface ITransport
    {
        void AddCallback(string messageID, Action<string> callback);
        void RemoveCallback(string messageID);
        string GetMessageID(MessageID messageCode);

        IIB30Commands GetIB30Commands();
        IFelixCommands GetFelixCommands();
        IProgCommands GetProgCommands();
    }
}
