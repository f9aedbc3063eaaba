/*
 * Turns each character of a hex-digit string into its own byte, 0 to 15, using a table built once
 * in the static constructor; letter case is ignored and any other character throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class DigitCodec
{
    private static readonly Dictionary<char, byte> HexToByte;

    static DigitCodec()
    {
        HexToByte = "0123456789ABCDEF"
            .Select((c, i) => new { Char = c, Value = (byte)i })
            .ToDictionary(x => x.Char, x => x.Value);
    }

    public static byte[] DecodeToBytes(string hexString)
    {
        if (hexString == null)
            return null;

        // One byte per character, not per pair, so "A1" yields {10, 1}.
        var byteValues = new byte[hexString.Length];
        for (var i = 0; i < byteValues.Length; i++)
        {
            byteValues[i] = CharToByte(hexString[i]);
        }
        return byteValues;
    }

    private static byte CharToByte(char c)
    {
        if (HexToByte.TryGetValue(char.ToUpper(c), out var result))
            return result;

        throw new ArgumentException($"Invalid hex char, '{c}'", nameof(c));
    }
}
