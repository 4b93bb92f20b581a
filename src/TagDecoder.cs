using FEDM.TagHandler;

namespace TagWatch;

/// <summary>
/// Reads, decodes and writes one tag through its ISO 15693 handler. It runs on the inventory thread
/// only, so it keeps no state of its own between tags.
/// </summary>
public class TagDecoder
{
    /// <summary>
    /// Blocks read when the tag gives no block count: enough for a 3M map or a short NISO stream.
    /// </summary>
    private const int FallbackBlockCount = 8;

    private const byte NisoDsfid = 0x06;
    private const byte ThreeMDsfid = 0x00;

    // NISO first: it claims only DSFID 0x06, while the 3M parser goes by the data alone.
    private readonly ITagFormatParser[] _parsers = [new NisoTagParser(), new ThreeMTagParser()];

    // ------------------------------------------------------------------
    // Read
    // ------------------------------------------------------------------

    public TagDecodeResult Decode(ThIso15693 handler, string idd, byte? targetAfi, bool allowMetadataFallback)
    {
        byte dsfid;
        byte? afi;
        int blockCount;
        bool partial = false;
        int status = handler.getSystemInformation(out var infoDsfid, out var infoAfi, out var infoBlocks, out _);
        if (status == 0)
        {
            (dsfid, afi, blockCount) = (infoDsfid, infoAfi, infoBlocks);
        }
        else if (allowMetadataFallback)
        {
            // The inventory reply still gives the DSFID; the AFI stays unknown.
            (dsfid, afi, blockCount, partial) = (handler.dsfid(), null, FallbackBlockCount, true);
        }
        else
        {
            return Error(idd, $"No system information (status 0x{status:X2})", null);
        }

        // An unknown AFI is written too, since it cannot be known to match.
        if (targetAfi is { } target && afi != target && handler.writeAfi(target) == 0)
            afi = target;

        status = handler.readMultipleBlocks(0, blockCount, out var raw, out var locked);
        if (status != 0)
            return Error(idd, $"Read failed (status 0x{status:X2})", afi);

        TagDataModel data = _parsers.Select(p => p.TryDecode(raw, dsfid)).FirstOrDefault(m => m is not null)
                            ?? new TagDataModel { Format = TagFormat.Unknown };
        return new TagDecodeResult
        {
            Idd = idd,
            ItemCode = data.ItemCode ?? "",
            TagData = data,
            RawBytes = raw,
            IsPartial = partial,
            Afi = afi,
            BlockLocked = locked,
        };
    }

    private static TagDecodeResult Error(string idd, string message, byte? afi) =>
        new() { Idd = idd, IsError = true, ErrorMessage = message, Afi = afi };

    // ------------------------------------------------------------------
    // Write
    // ------------------------------------------------------------------

    /// <summary>
    /// Encodes by format; an Unknown model gives no bytes. The tag editor calls it too, to refuse
    /// data that the encoders reject before it reaches the tag.
    /// </summary>
    public static byte[] Encode(TagDataModel model) => model.Format switch
    {
        TagFormat.Niso => NisoTagEncoder.Encode(model),
        TagFormat.ThreeM => ThreeMTagEncoder.Encode(model),
        _ => [],
    };

    /// <summary>
    /// Writes the encoded payload from block 0, then the DSFID that the parsers expect for the
    /// format. The DSFID is left alone when the blocks could not be written, so a tag is never
    /// marked with a format its data does not hold.
    /// </summary>
    public static void WritePayload(ThIso15693 handler, TagDataModel model)
    {
        byte[] bytes = Encode(model);
        if (bytes.Length == 0) return;
        if (handler.writeMultipleBlocks(0, bytes.Length / TagLock.BlockSize, bytes) == 0)
            handler.writeDsfid(model.Format == TagFormat.Niso ? NisoDsfid : ThreeMDsfid);
    }

    /// <summary>
    /// Every block is tried, so blocks already locked do not keep the rest unlocked.
    /// </summary>
    public static void LockBlocks(ThIso15693 handler, ulong blockCount)
    {
        for (ulong block = 0; block < blockCount; block++)
            handler.lockBlock((int)block);
    }
}
