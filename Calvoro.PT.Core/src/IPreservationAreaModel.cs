using System;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Representation of an area to preserve.
    /// </summary>
    public interface IPreservationAreaModel
    {
        /// <summary>
        /// The start address of the area.
        /// </summary>
        String Address { get; set; }

        /// <summary>
        /// The length of the area.
        /// </summary>
        String Length { get; set; }

        /// <summary>
        /// Is the address valid?
        /// </summary>
        Boolean IsAddressValid { get; }

        /// <summary>
        /// Is the length valid?
        /// </summary>
        Boolean IsLengthValid { get; }

        /// <summary>
        /// Is the setting to be taken into consideration?
        /// </summary>
        Boolean PreservationAreaConsideration { get; set; }
    }
}
