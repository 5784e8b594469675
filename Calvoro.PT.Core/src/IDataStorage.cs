namespace Calvoro.PT.Core
{
    /// <summary>
    /// Interface to store specific records of a hex file
    /// </summary>
    public interface IDataStorage
    {
        /// <summary>
        /// Adds the record.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="recordAdress">The record adress.</param>
        void AddRecord(byte[] data, ulong recordAdress);
    }
}
