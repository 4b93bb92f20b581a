/*
 * Runs TagDecoder.Decode against tags on a simulated reader. The tests cover NISO and 3M decoding,
 * writing a target AFI, writing a converted payload, locking blocks, the metadata fallback and
 * failed or unrecognised reads. Each test builds a SimulatedTag and gets a handler from OnReader,
 * and several then decode the same handler again after writing to it. Decode takes the handler, a
 * label, the AFI to write or null, and whether a fallback is allowed when the tag gives no system
 * information.
 */
using FEDM;
using FEDM.TagHandler;

namespace TagWatch.Tests;

public class TagDecoderTests
{
    private readonly TagDecoder _decoder = new();

    /// <summary>
    /// Places the tag on a simulated reader and gets its handler as ReaderService does: inventory,
    /// popItem, createTagHandler.
    /// </summary>
    private static ThIso15693 OnReader(SimulatedTag tag)
    {
        var reader = new SimulatedReader("TEST0001");
        reader.PlaceTag(tag);
        var module = new ReaderModule(RequestMode.UniDirectional);
        // A return value of 0 means the connection succeeded.
        Assert.Equal(0, module.connect(new Connector(reader)));
        // Queue mode makes the inventory's tags available to popItem.
        module.hm().setUsageMode(Hm.UsageMode.UseQueue);
        module.hm().inventory(true);
        var item = module.hm().popItem()!;
        var handler = module.hm().createTagHandler(item);
        // The handler stays usable after the item is cleared, as the tests that decode it again
        // rely on.
        item.clear();
        return handler;
    }

    /// <summary>
    /// A NISO payload holding only OID 1, the item ID, written with DSFID 0x06.
    /// </summary>
    private static SimulatedTag NisoTag(string itemId) => new SimulatedTag("E004010012345678").WithData(0x06,
        NisoTagEncoder.Encode(new TagDataModel
        {
            NisoElements = new Dictionary<int, NisoRawElement> { [1] = NisoTagEncoder.EncodeElement(1, itemId) },
        }));

    /// <summary>
    /// A 3M model with an item ID and set member 2 of 3. The map version defaults to 3.
    /// </summary>
    private static TagDataModel ThreeM(string itemId, byte mapVersion = 3) => new()
    {
        Format = TagFormat.ThreeM,
        ThreeMMapVersion = mapVersion,
        Elements = new Dictionary<string, string?>
        {
            [ThreeMField.ItemId] = itemId, [ThreeMField.SetMember] = "2", [ThreeMField.SetSize] = "3",
        },
    };

    [Fact]
    public void NisoAndThreeMTagsDecodeToTheirItemCodes()
    {
        var niso = _decoder.Decode(OnReader(NisoTag("30012000456")), "A", null, true);
        // 3M data is written with DSFID 0x00.
        var threeM = _decoder.Decode(OnReader(new SimulatedTag("E004010087654321")
            .WithData(0x00, ThreeMTagEncoder.Encode(ThreeM("123456789")))), "B", null, true);

        Assert.Equal((TagFormat.Niso, "30012000456"), (niso.TagData!.Format, niso.ItemCode));
        Assert.Equal((TagFormat.ThreeM, "123456789"), (threeM.TagData!.Format, threeM.ItemCode));
        Assert.False(niso.IsPartial || niso.IsError);
        // This default simulated tag reports a lock flag for each of its 28 blocks.
        Assert.Equal(28, niso.BlockLocked!.Length);
    }

    [Fact]
    public void TargetAfiIsWrittenAndReported()
    {
        var tag = NisoTag("1");
        tag.Afi = LibraryAfi.DefaultDesensitized;
        var result = _decoder.Decode(OnReader(tag), "A", LibraryAfi.Sensitized, true);

        // The tag's own AFI changed, so Decode wrote the target rather than only reporting it.
        Assert.Equal(LibraryAfi.Sensitized, tag.Afi);
        Assert.Equal("Sensitized", LibraryAfi.StatusText(result.Afi));
    }

    [Fact]
    public void ThreeMTagConvertedToNisoAndWrittenDecodesAsNiso()
    {
        var handler = OnReader(new SimulatedTag("E004010087654321")
            .WithData(0x00, ThreeMTagEncoder.Encode(ThreeM("987654321"))));
        var read = _decoder.Decode(handler, "A", null, true);

        // Map version 0 is what a NISO model carries.
        var niso = TagFormatConverter.Convert(read.TagData!, TagFormat.Niso, 0).Model;
        TagDecoder.WritePayload(handler, niso);
        var again = _decoder.Decode(handler, "A", null, true);

        Assert.Equal(TagFormat.Niso, again.TagData!.Format);
        Assert.Equal("987654321", again.ItemCode);
        // Set member 2 of set size 3 becomes NISO set information with the total first, giving
        // "32".
        Assert.Equal("32", again.TagData.Elements[NisoField.SetInformation]);
    }

    [Fact]
    public void LockedBlocksReadAsLockedAndRefuseLaterWrites()
    {
        var tag = NisoTag("LOCKED");
        var handler = OnReader(tag);
        var before = _decoder.Decode(handler, "A", null, true);
        ulong count = TagLock.PayloadBlockCount(before.TagData);

        // Locks exactly the blocks the NISO payload occupies.
        TagDecoder.LockBlocks(handler, count);
        TagDecoder.WritePayload(handler, ThreeM("42"));
        var after = _decoder.Decode(handler, "A", null, true);

        Assert.All(after.BlockLocked!.Take((int)count), Assert.True);
        // The block just past the payload stays unlocked, so only count blocks were locked.
        Assert.False(after.BlockLocked![(int)count]);
        // The 3M write left the locked payload and its DSFID as they were.
        Assert.Equal((TagFormat.Niso, "LOCKED", (byte)0x06), (after.TagData!.Format, after.ItemCode, tag.Dsfid));
    }

    [Fact]
    public void TagWithoutSystemInformationIsPartialWithFallbackAndAnErrorWithout()
    {
        var tag = NisoTag("PARTIAL");
        // Without system information the decoder can only use the fallback read.
        tag.AnswersSystemInformation = false;
        var handler = OnReader(tag);

        var partial = _decoder.Decode(handler, "A", null, allowMetadataFallback: true);
        var refused = _decoder.Decode(handler, "A", null, allowMetadataFallback: false);

        Assert.True(partial.IsPartial);
        // The fallback read gives no AFI and eight lock flags.
        Assert.Equal(("PARTIAL", (byte?)null, 8), (partial.ItemCode, partial.Afi, partial.BlockLocked!.Length));
        Assert.True(refused.IsError);
        Assert.Null(refused.TagData);
        Assert.Null(refused.BlockLocked);
        Assert.False(string.IsNullOrEmpty(refused.ErrorMessage));
    }

    [Fact]
    public void FailedReadIsAnErrorWithoutData()
    {
        // Fewer blocks than the fallback reads: the read runs past the end.
        var tag = new SimulatedTag("E004010000000001", blockCount: 4) { AnswersSystemInformation = false };
        var result = _decoder.Decode(OnReader(tag), "A", null, true);

        Assert.True(result.IsError);
        // A failed read leaves the item code empty rather than null.
        Assert.Equal((null, null, ""), (result.TagData, result.BlockLocked, result.ItemCode));
    }

    [Fact]
    public void DataNoParserClaimsDecodesAsUnknown()
    {
        // Data that neither the NISO nor the 3M parser accepts.
        var tag = new SimulatedTag("E004010000000002").WithData(0x00, [0x09, 0x01, 0x02, 0x03]);
        var result = _decoder.Decode(OnReader(tag), "A", null, true);

        Assert.False(result.IsError);
        // Data no parser claims is not an error. It decodes as Unknown with an empty item code.
        Assert.Equal((TagFormat.Unknown, ""), (result.TagData!.Format, result.ItemCode));
    }
}
