using System;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// A package that this tool or the connected PB may not use: too many targets, a newer tool
    /// needed, or a compatibility level above the one the PB reports.
    /// </summary>
    public class LixFileVersionException : Exception
    {
        public LixFileVersionException(string message) : base(message) { }

        public LixFileVersionException(uint requiredLevel, uint availableLevel)
            : base($"The lix file needs PB compatibility level {requiredLevel}, but the connected PB supports level {availableLevel}. Please, update the PB firmware.")
        {
            RequiredLevel = requiredLevel;
            AvailableLevel = availableLevel;
        }

        public uint RequiredLevel { get; }
        public uint AvailableLevel { get; }
    }

    /// <summary>
    /// A checksum that does not match: a zip entry's CRC-32 or an image record's checksum.
    /// </summary>
    public class IncorrectCrcException : Exception
    {
        public IncorrectCrcException(string message) : base(message) { }
    }
}
