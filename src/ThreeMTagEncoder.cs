/*
 * Turns a decoded 3M-format TagDataModel back into a 28-byte tag image. Encode reads string fields
 * from the model's Elements dictionary. Decimal fields are parsed leniently, so missing or
 * unparseable text becomes 0. Hex fields are parsed strictly: empty text becomes 0 and malformed
 * text throws. Each packed field is checked against its bit width, and multi-byte values are
 * written big-endian at fixed offsets. The offsets match where ThreeMTagParser reads each field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TagWatch;

public static class ThreeMTagEncoder
{
    // Encodes a TagDataModel produced by ThreeMTagParser back to 28 raw bytes.
    //
    // Version 3 is encoded as Numeric, any other version as Alphanumeric.
    public static byte[] Encode(TagDataModel model)
    {
        var e = model.Elements;

        byte mapVersion = model.ThreeMMapVersion;
        // SetMember and SetSize share byte 1 as its high and low nibbles, which is why both are
        // limited to 0–15 below.
        int setMember   = ParseInt(e.GetValueOrDefault("SetMember"));
        int setSize     = ParseInt(e.GetValueOrDefault("SetSize"));

        if (setMember is < 0 or > 0xF)
            throw new InvalidOperationException($"SetMember {setMember} out of 4-bit range 0–15");
        if (setSize is < 0 or > 0xF)
            throw new InvalidOperationException($"SetSize {setSize} out of 4-bit range 0–15");

        byte itemType = ParseHexByte(e.GetValueOrDefault("ItemType"));
        // The parser stores null for these entries on tags shorter than 24 bytes, and ParseInt
        // turns that null into 0.
        int  branchId = ParseInt(e.GetValueOrDefault("BranchId"));
        int  libraryId = ParseInt(e.GetValueOrDefault("LibraryId"));

        if (branchId is < 0 or > 0xFFF)
            throw new InvalidOperationException($"BranchId {branchId} out of 12-bit range 0–4095");
        if (libraryId is < 0 or > 0xFFFFF)
            throw new InvalidOperationException($"LibraryId {libraryId} out of 20-bit range 0–1048575");

        uint variableData = ParseHexUInt32(e.GetValueOrDefault("VariableData"));

        var buf = new byte[28];

        buf[0] = mapVersion;
        // Example: SetMember 2 and SetSize 3 give 0x23.
        buf[1] = (byte)((setMember << 4) | setSize);
        // Byte 2 is always written as zero, and the parser does not read it.
        buf[2] = 0;
        buf[3] = itemType;

        string itemIdStr = e.GetValueOrDefault("ItemId") ?? "";

        if (mapVersion == 3)
        {
            // An empty or non-numeric ItemId fails here and throws, unlike the lenient decimal
            // fields above.
            if (!ulong.TryParse(itemIdStr, out ulong itemId))
                throw new InvalidOperationException($"Numeric ItemId '{itemIdStr}' cannot be parsed as a 64-bit integer");

            // Written MSB-first, consistent with how the parser reads it back.
            buf[4] = (byte)(itemId >> 56);
            buf[5] = (byte)(itemId >> 48);
            buf[6] = (byte)(itemId >> 40);
            buf[7] = (byte)(itemId >> 32);
            buf[8] = (byte)(itemId >> 24);
            buf[9] = (byte)(itemId >> 16);
            buf[10] = (byte)(itemId >> 8);
            buf[11] = (byte)itemId;
        }
        else
        {
            // Sixteen characters fill bytes 4–19 exactly and leave no terminator, but the parser
            // stops scanning at byte 20 anyway.
            if (itemIdStr.Length > 16)
                throw new InvalidOperationException($"Alphanumeric ItemId '{itemIdStr}' exceeds 16 characters");
            if (!IsAllPrintableAscii(itemIdStr))
                throw new InvalidOperationException("Alphanumeric ItemId contains non-printable or non-ASCII characters");

            var nameBytes = Encoding.ASCII.GetBytes(itemIdStr);
            // Remaining bytes up to 19 stay zero — ItemId is null-terminated and
            // null-padded on read so this is a faithful round-trip.
            Array.Copy(nameBytes, 0, buf, 4, nameBytes.Length);
        }

        // Pack branch and library into 1.5 bytes — they share the boundary at byte 21:
        //   byte 20        = branchId[11:4]
        //   bit 7–4 byte 21 = branchId[3:0]
        //   bit 3–0 byte 21 = libraryId[19:16]
        //   byte 22        = libraryId[15:8]
        //   byte 23        = libraryId[7:0]
        buf[20] = (byte)(branchId >> 4);
        // Example: BranchId 0xABC and LibraryId 0x12345 give bytes 20–23 as AB C1 23 45.
        buf[21] = (byte)(((branchId & 0xF) << 4) | ((libraryId >> 16) & 0xF));
        buf[22] = (byte)(libraryId >> 8);
        buf[23] = (byte)(libraryId);

        // VariableData goes big-endian into bytes 24–27, so 0x01020304 becomes 01 02 03 04.
        buf[24] = (byte)(variableData >> 24);
        buf[25] = (byte)(variableData >> 16);
        buf[26] = (byte)(variableData >> 8);
        buf[27] = (byte)(variableData);

        return buf;
    }

    /// <summary>
    /// Null, empty or non-numeric text returns 0 instead of throwing, so a missing field is encoded
    /// as zero.
    /// </summary>
    private static int ParseInt(string? s) =>
        int.TryParse(s, out int v) ? v : 0;

    private static byte ParseHexByte(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // The text is read as hexadecimal, so "10" means 16.
        if (!byte.TryParse(s, NumberStyles.HexNumber, null, out byte v))
            throw new InvalidOperationException($"'{s}' is not a valid hex byte (00–FF)");
        return v;
    }

    private static uint ParseHexUInt32(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        if (!uint.TryParse(s, NumberStyles.HexNumber, null, out uint v))
            throw new InvalidOperationException($"'{s}' is not a valid hex value (00000000–FFFFFFFF)");
        return v;
    }

    /// <summary>
    /// Only space through tilde (0x20–0x7E) is accepted, so the ASCII encoding below maps each
    /// character to exactly one byte.
    /// </summary>
    private static bool IsAllPrintableAscii(string s) =>
        s.All(c => c >= ' ' && c <= '~');
}
