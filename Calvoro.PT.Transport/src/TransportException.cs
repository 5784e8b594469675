/*
 * Base transport exception plus two subclasses: one records the last address a programming command
 * processed, the other a NACK response type.
 */
using System;

namespace Calvoro.PT.Transport
{
    public class TransportException : Exception
    {
        public TransportException(string message) : base(message)
        {
        }
    }

    public class ProgrammingCommandException : TransportException
    {
        public int LastAddressProcessed { get; private set; }
        public ProgrammingCommandException(string message, int lastAddressProcessed) : base(message)
        {
            this.LastAddressProcessed = lastAddressProcessed;
        }
    }

    public class NackResponseException : TransportException
    {
        public int NackResponseType { get; set; }
        public NackResponseException(string message, int nackResponseType) : base(message)
        {
            NackResponseType = nackResponseType;
        }

        /// <summary>
        /// In the default unchecked context, uint values above int.MaxValue become negative here.
        /// </summary>
        public NackResponseException(string message, uint nackResponseType) : this(message, (int)nackResponseType)
        {
        }
    }
};
