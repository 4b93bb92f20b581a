/*
 * Decodes 3M-format tag memory into a TagDataModel of string elements. TryDecode accepts only
 * version 3 and 4 maps of at least 20 bytes. It reads the item id either as a 64-bit number or as
 * NUL-terminated ASCII. Branch, library and variable data hold values only when the buffer is long
 * enough. Values are stored as decimal or hex text in the forms that ThreeMTagEncoder parses back.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TagWatch;

public class ThreeMTagParser : ITagFormatParser
{
    public TagDataModel? TryDecode(byte[] data, byte dsfid)
    {
        if (data.Length < 20) return null;

        byte mapVersion = data[0];

        // Only Version 3 (Numeric) and Version 4 (Alphanumeric) maps are decoded.
        if (mapVersion != 3 && mapVersion != 4) return null;

        byte qor     = data[1];
        byte itemType = data[3];

        string? itemId = mapVersion == 3
            ? DecodeNumeric(data)
            : DecodeAlphanumeric(data);

        if (itemId is null) return null;

        // Fields that lie beyond the buffer are stored as null, so a tag of 20–23 bytes still has
        // BranchId, LibraryId and VariableData keys.
        var elements = new Dictionary<string, string>
        {
            ["ItemId"] = itemId,
            ["SetMember"] = ((qor >> 4) & 0xF).ToString(),
            ["SetSize"] = (qor & 0xF).ToString(),
            ["ItemType"] = itemType.ToString("X2"),
            ["BranchId"] = data.Length >= 24 ? DecodeBranchId(data) : null!,
            ["LibraryId"] = data.Length >= 24 ? DecodeLibraryId(data) : null!,
            ["VariableData"] = data.Length >= 28
                ? (((uint)data[24] << 24) | ((uint)data[25] << 16) | ((uint)data[26] << 8) | data[27]).ToString("X8")
                : null!,
        };

        // This records how many bytes the model covers. For example, a 22-byte version 3 tag gives
        // 12, while a version 4 tag of the same length gives 20.
        int dataByteLength = data.Length >= 28 ? 28
                           : data.Length >= 24 ? 24
                           : mapVersion == 4   ? 20
                           : 12;

        return new TagDataModel
        {
            Format           = TagFormat.ThreeM,
            Elements         = elements,
            ThreeMMapVersion = mapVersion,
            DataByteLength   = dataByteLength
        };
    }

    private static string? DecodeNumeric(byte[] data)
    {
        if (data.Length < 12) return null;
        ulong high = ReadUInt32BE(data, 4);
        ulong low  = ReadUInt32BE(data, 8);
        return ((high << 32) | low).ToString();
    }

    private static string DecodeAlphanumeric(byte[] data)
    {
        int i = 4;
        while (i < 20 && data[i] != 0) i++;
        return Encoding.ASCII.GetString(data, 4, i - 4);
    }

    private static string DecodeBranchId(byte[] data)
    {
        // Example: bytes 20–21 of AB C1 give 0xABC, which is 2748.
        int branchId = ((data[20] << 4) | (data[21] >> 4)) & 0xFFF;
        return branchId.ToString();
    }

    private static string DecodeLibraryId(byte[] data)
    {
        // Example: bytes 21–23 of C1 23 45 give 0x12345, which is 74565.
        int libraryId = ((data[21] & 0xF) << 16) | (data[22] << 8) | data[23];
        return libraryId.ToString();
    }

    private static ulong ReadUInt32BE(byte[] data, int offset) =>
        ((ulong)data[offset]     << 24) |
        ((ulong)data[offset + 1] << 16) |
        ((ulong)data[offset + 2] << 8)  |
         (ulong)data[offset + 3];
}
