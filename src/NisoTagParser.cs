/*
 * Decodes a tag's data storage bytes into NISO elements for DSFID 0x06 only. TryDecode hands the
 * bytes to ParseAll, which fills a map of raw elements keyed by OID. It gives up unless OID 1 is
 * present, then turns each raw element into a string with Decompact, picking the decoder by its
 * 3-bit compaction code. The model keeps both the strings and the raw elements, which carry their
 * stream positions, plus the count of bytes consumed.
 */
using System.Numerics;
using System.Text;

namespace TagWatch;

// ---------------------------------------------------------------------------
// NISO OBID 2.1 Parser
//
// Handles DSFID 06 tags — the data storage area uses the NISO/OBID 2.1 encoding scheme.
// Key: data is byte-oriented until a 0x00 null terminator; NOT 4-byte aligned.
// ---------------------------------------------------------------------------

public class NisoTagParser : ITagFormatParser
{
    public TagDataModel? TryDecode(byte[] data, byte dsfid)
    {
        if (dsfid != 0x06) return null;

        var rawElements = new Dictionary<int, NisoRawElement>();
        int dataByteLength = ParseAll(data, rawElements);

        // DSFID 0x06 but no OID-1 element — not a usable NISO tag.
        if (!rawElements.ContainsKey(1)) return null;

        var elements = new Dictionary<string, string?>();
        // Index 0 of ByOid is skipped, and every named OID gets a key, with null where the tag had
        // no such element.
        for (int oid = 1; oid < NisoField.ByOid.Length; oid++)
        {
            string key = NisoField.ByOid[oid];
            elements[key] = rawElements.TryGetValue(oid, out var el)
                ? Decompact(el.Compaction, el.RawBytes)
                : null;
        }

        return new TagDataModel
        {
            Format          = TagFormat.Niso,
            Elements        = elements,
            NisoElements    = rawElements,
            DataByteLength  = dataByteLength,
        };
    }

    // ------------------------------------------------------------------
    // Stream scan
    // ------------------------------------------------------------------

    // Returns the number of bytes consumed by the elements read before the 0x00 NULL
    // terminator (or before the first truncated element). Only the first occurrence of
    // each OID 1–26 is kept.
    private static int ParseAll(byte[] bytes, Dictionary<int, NisoRawElement> rawElements)
    {
        int pos = 0;
        int totalConsumed = 0;
        while (pos < bytes.Length)
        {
            if (bytes[pos] == 0x00) break; // null terminator

            int elementStart = pos;

            // The top bit flags a TTL byte, bits 4–6 give compaction and the low nibble gives the
            // OID. For example, 0x61 is compaction 6, OID 1, with no TTL.
            byte byte0 = bytes[pos++];
            bool ttl       = (byte0 & 0x80) != 0;
            int compaction  = (byte0 >> 4) & 0x07;
            int oidRaw      = byte0 & 0x0F;

            int oid;
            if (oidRaw == 0x0F)
            {
                // A 0x0F escape takes the OID from the next byte, so an escape at the very end
                // ends the scan.
                if (pos >= bytes.Length) break;
                oid = bytes[pos++];
            }
            else
            {
                oid = oidRaw;
            }

            if (oid < 0) break;

            // The TTL byte's value is added to pos after the value, so that many further bytes are
            // skipped and left out of StreamEnd.
            int ttlByte = (ttl && pos < bytes.Length) ? bytes[pos++] : 0;

            if (pos >= bytes.Length) break;
            int length = bytes[pos++];
            // A truncated value stops the scan, and totalConsumed stays at the end of the last
            // complete element.
            if (pos + length > bytes.Length) break;

            byte[] raw = bytes[pos..(pos + length)];
            int afterValue = pos + length;

            pos += length + ttlByte;
            totalConsumed = pos;

            // OIDs outside 1–26, such as 0 or an escaped 30, are consumed but not stored, and a
            // repeated OID keeps its first value.
            if (oid >= 1 && oid <= 26 && !rawElements.ContainsKey(oid))
                rawElements[oid] = new NisoRawElement(oid, compaction, raw)
                {
                    StreamStart = elementStart,
                    StreamEnd   = afterValue,
                };
        }
        return totalConsumed;
    }

    // ------------------------------------------------------------------
    // Decompaction
    // ------------------------------------------------------------------

    public static string Decompact(int scheme, byte[] data) => scheme switch
    {
        0 => Encoding.UTF8.GetString(data),
        1 => DecompactInteger(data),
        2 => DecompactNibbles(data),
        3 => DecompactBits(data, 5, Decode5Bit),
        4 => DecompactBits(data, 6, Decode6Bit),
        5 => DecompactBits(data, 7, Decode7Bit),
        6 => Encoding.Latin1.GetString(data),
        7 => Encoding.UTF8.GetString(data),
        _ => Encoding.Latin1.GetString(data),
    };

    /// <summary>
    /// An empty value gives "" rather than "0". Bytes 0x01 0x00 read as 256.
    /// </summary>
    private static string DecompactInteger(byte[] data)
    {
        if (data.Length == 0) return "";
        return new BigInteger(data, isUnsigned: true, isBigEndian: true).ToString();
    }

    /// <summary>
    /// Each nibble above 9 is dropped, so 0x1F yields "1".
    /// </summary>
    private static string DecompactNibbles(byte[] data)
    {
        var sb = new StringBuilder();
        foreach (byte b in data)
        {
            int hi = (b >> 4) & 0x0F;
            int lo = b & 0x0F;
            if (hi <= 9) sb.Append((char)('0' + hi));
            if (lo <= 9) sb.Append((char)('0' + lo));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Bits are read most significant first, and bits left over at the end, fewer than bitsPerChar,
    /// are dropped. Five-bit example: bytes 0x08 0x80 give codes 1 ('A'), then 2 ('B'), then 0
    /// (skipped), with one bit unused, so the result is "AB".
    /// </summary>
    private static string DecompactBits(byte[] data, int bitsPerChar, Func<int, char?> decode)
    {
        var sb = new StringBuilder();
        ulong acc = 0;
        int bitCount = 0;
        int mask = (1 << bitsPerChar) - 1;

        foreach (byte b in data)
        {
            acc = (acc << 8) | b;
            bitCount += 8;
            while (bitCount >= bitsPerChar)
            {
                bitCount -= bitsPerChar;
                int code = (int)((acc >> bitCount) & (ulong)mask);
                char? ch = decode(code);
                if (ch.HasValue) sb.Append(ch.Value);
            }
        }
        return sb.ToString();
    }

    // Codes 1‑26 = 'A'‑'Z'; any other code is skipped
    private static char? Decode5Bit(int v) =>
        v is >= 1 and <= 26 ? (char)('A' + v - 1) : null;

    // Codes 1‑26 = 'A'‑'Z'; 32 and up → the character with that code; anything else is skipped
    private static char? Decode6Bit(int v) => v switch
    {
        0               => null,
        >= 1 and <= 26  => (char)('A' + v - 1),
        >= 32           => (char)v,
        _               => null,
    };

    /// <summary>
    /// Only printable ASCII is kept, and control codes and 127 are skipped.
    /// </summary>
    private static char? Decode7Bit(int v) =>
        v is >= 32 and < 127 ? (char)v : null;
}
