using System.IO;
using System.Numerics;
using System.Text;

namespace TagWatch;

/// <summary>
/// NISO OBID 2.1 encoder — serializes a TagDataModel's element set back into a raw
/// data‑storage byte stream. Mirror of NisoTagParser (NisoTagParser.Decompact is its
/// inverse for each compaction scheme used here).
/// </summary>
public static class NisoTagEncoder
{
    /// <summary>
    /// Serialize the OID set from NisoElements back onto a data storage area stream,
    /// in ascending OID order, followed by a 0x00 terminator. The result is zero‑padded
    /// to a whole number of 4‑byte blocks. An empty or absent NisoElements yields a
    /// single zero block.
    /// </summary>
    public static byte[] Encode(TagDataModel model)
    {
        var stream = new MemoryStream();
        if (model.NisoElements is not null)
        {
            // OIDs are dictionary keys, so each is written once. Ascending order matches the
            // parser, which keeps only the first occurrence of each OID.
            foreach (var (oid, el) in model.NisoElements.OrderBy(x => x.Key))
            {
                // All checks run before the element's first byte is written, so a bad element
                // throws and no partial array is returned.
                if (oid < 1 || oid > 26)
                    throw new InvalidOperationException($"OID {oid} is outside the valid NISO range 1–26");
                if (el.RawBytes.Length > 255)
                    throw new InvalidOperationException($"OID {oid} element is {el.RawBytes.Length} bytes — exceeds the 255-byte per-element limit");
                if (el.Compaction is < 0 or > 7)
                    throw new InvalidOperationException($"OID {oid} has invalid compaction code {el.Compaction} — must be 0–7");

                // byte0 = TTL(0) | compaction(3) | OID: OIDs 1‑14 fit a 4‑bit field; 15‑26
                // use the 0x0F escape and an explicit OID byte next.
                byte byte0 = (byte)(((el.Compaction & 7) << 4) | (oid <= 14 ? oid : 15));
                // Example: OID 3 with Latin-1 (6) gives 0x63. OID 20 gives 0x6F followed by the
                // OID byte 0x14.
                stream.WriteByte(byte0);
                if (oid > 14) stream.WriteByte((byte)oid);
                // The single length byte is why RawBytes is capped at 255 above.
                stream.WriteByte((byte)el.RawBytes.Length);
                stream.Write(el.RawBytes, 0, el.RawBytes.Length);
            }
        }
        // Always written, so an empty model still produces one 0x00 byte. Padding then turns it
        // into a single zero block.
        stream.WriteByte(0x00);   // NULL terminator
        var result = stream.ToArray();
        var padding = result.Length % 4;
        // Example: 9 bytes gives a remainder of 1, so 3 zero bytes are added to reach 12.
        if (padding != 0) Array.Resize(ref result, result.Length + (4 - padding));
        return result;
    }

    // NISO OID 4 — the only OID written with Integer compaction when it holds digits only.
    private static bool IsDigitStringOid(int oid) => oid == 4;

    /// <summary>
    /// Transcode a user-visible element's string form into a compacted
    /// <see cref="NisoRawElement"/> ready for <see cref="Encode"/>. The form is chosen
    /// from the value's own character content:
    ///   - OID 4, all ASCII digits that fit a ulong                          → Integer (1)
    ///   - anything else, content all ≤ 0xFF                                 → Latin‑1 (6)
    ///   - anything else, content beyond Latin‑1 (e.g. "–", "€")              → UTF‑8 (7)
    /// NisoTagParser.Decompact reverses each of these schemes.
    /// </summary>
    public static NisoRawElement EncodeElement(int oid, string value)
    {
        // The digit check rejects signs and whitespace that ulong.TryParse would accept. A value
        // that overflows ulong fails TryParse and falls through.
        if (IsDigitStringOid(oid) && value.Length > 0
            && value.All(char.IsAsciiDigit) && ulong.TryParse(value, out var n))
            return new NisoRawElement(oid, 1, EncodeBigEndian(n));

        // ulong max is 20 digits — anything longer than that can't go through the
        // Integer path, so it falls through to Latin-1/UTF-8 like any other content.
        return value.All(c => c <= 0xFF)
            ? new NisoRawElement(oid, 6, Encoding.Latin1.GetBytes(value))
            : new NisoRawElement(oid, 7, Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Minimal big-endian form, e.g. 1000 becomes { 0x03, 0xE8 }. Zero becomes one 0x00 byte, never
    /// an empty array, which DecompactInteger would read as "".
    /// </summary>
    private static byte[] EncodeBigEndian(ulong n)
    {
        if (n == 0) return new byte[] { 0 };
        int len = 0;
        for (ulong t = n; t > 0; t >>= 8) len++;
        var bytes = new byte[len];
        for (int i = len - 1; i >= 0; i--)
        {
            bytes[i] = (byte)(n & 0xFF);
            n >>= 8;
        }
        return bytes;
    }
}
