/*
 * An editable preservation area. Each setter raises change notifications for the value and for its
 * validity flag, so bound views refresh both.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// An area to preserve: address and length as hex text (e.g. "1F00", "100").
    /// </summary>
    public class PreservationAreaModel : IPreservationAreaModel, INotifyPropertyChanged
    {
        private string address_;
        private string length_;
        /// <summary>
        /// True by default, so a new area is included by GetPreservationBlocks until it is cleared.
        /// </summary>
        private bool consideration_ = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fields are set directly, so construction raises no events and does not check the text.
        /// </summary>
        public PreservationAreaModel(string address, string length)
        {
            address_ = address;
            length_ = length;
        }

        public String Address
        {
            get => address_;
            set { address_ = value; OnPropertyChanged(nameof(Address)); OnPropertyChanged(nameof(IsAddressValid)); }
        }

        public String Length
        {
            get => length_;
            set { length_ = value; OnPropertyChanged(nameof(Length)); OnPropertyChanged(nameof(IsLengthValid)); }
        }

        public Boolean IsAddressValid => IsHex(address_);

        public Boolean IsLengthValid => IsHex(length_);

        public Boolean PreservationAreaConsideration
        {
            get => consideration_;
            set { consideration_ = value; OnPropertyChanged(nameof(PreservationAreaConsideration)); }
        }

        private static bool IsHex(string text)
        {
            // AllowHexSpecifier accepts bare hex digits only. "1F00" is valid, but "0x1F00", text
            // with spaces, or more than 16 digits (overflow) are not.
            return !string.IsNullOrEmpty(text) && ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
