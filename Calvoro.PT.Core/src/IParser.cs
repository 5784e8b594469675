using System.IO;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface for the different parsers
    /// </summary>
    public interface IParser
    {
        /// <summary>
        /// Reads the open stream and passes each decoded record to the storage through AddRecord.
        /// </summary>
        void Parse(StreamReader stream, IDataStorage data);
    }
}
