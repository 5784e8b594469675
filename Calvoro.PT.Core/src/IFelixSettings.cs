using System;
using System.Collections.Generic;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Common interface for Felix settings.
    /// </summary>
    public interface IFelixSettings
    {
        /// <summary>
        /// Retrieves the list of addresses to preserve when doing a programming action within the following format: { addr, len }
        /// </summary>
        /// <returns>A collection of addresses and their corresponding length</returns>
        IEnumerable<KeyValuePair<String, String>> PreservationBlocks();

        /// <summary>
        /// Does Felix settings include LIN-section?
        /// </summary>
        Boolean IncludeLinSection { get; }

        /// <summary>
        /// Get NAD in format XX
        /// </summary>
        String LinNad { get; }

        /// <summary>
        /// Get HWID in format XXXXXXXX
        /// </summary>
        String LinHwid { get; }
    }
}
