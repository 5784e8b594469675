/*
 * Adds, reads, strips and checks a four-hex-digit checksum at the end of a message string,
 * computed by the injected algorithm. VerifyCRC chains the others: it reads the suffix, strips it
 * from the caller's string, then recalculates over what is left and compares.
 */
namespace Calvoro.PT.Transport;

using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Could add, remove and verify the CRC of messages
/// </summary>
public class CrcCalculator
{
    public CrcCalculator(ICrcAlgorithm algorithm)
    {
        algorithm_ = algorithm;
    }

    public void AppendCRC(ref string message)
    {
        int crc = algorithm_.Calculate(message);
#pragma warning disable CA1305 // Specify IFormatProvider
        // X4 gives upper-case hex, so if Calculate returns 0x1A2B, "<IB cmd='version' />" becomes
        // "<IB cmd='version' />1A2B".
        message += crc.ToString("X4").PadLeft(4, '0');
#pragma warning restore CA1305 // Specify IFormatProvider
    }

    public int GetCRC(string message)
    {
        Match match = Regex.Match(message, crc_regex);
        // A message that does not end in '>' plus four hex digits leaves the group empty, so
        // int.Parse throws FormatException.
        return int.Parse(match.Groups[1].Value, NumberStyles.HexNumber);
    }

    public void RemoveCRC(ref string message)
    {
        if (message.Length < 4)
        {
            throw new Exception($"{nameof(CrcCalculator)}.{nameof(RemoveCRC)}: wrong message length");
        }
        message = message.Remove(message.Length - 4, 4);
    }

    /// <summary>
    /// The caller's message is stripped even when the comparison fails.
    /// </summary>
    public bool VerifyCRC(ref string message)
    {
        int crc = GetCRC(message);
        RemoveCRC(ref message);
        return algorithm_.Calculate(message) == crc;
    }

    public bool ContainsCRC(string message)
    {
        return Regex.Match(message, crc_regex).Success;
    }


    private ICrcAlgorithm algorithm_;
    private const string crc_regex = @">([\dA-Fa-f]{4})$";
}
