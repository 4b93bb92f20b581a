/*
 * Each validator theory checks that the validator returns null for a valid value and a message
 * otherwise. The facts build models and rows by hand, then check row state after property changes,
 * converted fields and warning counts, which blocks a field's lock follows, and payload block
 * counts. A final theory checks that an encoded NISO element parses back unchanged with the
 * compaction the encoder chose.
 */
namespace TagWatch.Tests;

/// <summary>
/// The rules the tag editor rests on: field validation, the row view models, format conversion,
/// field locks and the NISO encoding.
/// </summary>
public class TagEditRulesTests
{
    /// <summary>
    /// The cases bound the 3M fields. Set member reaches 15, set size starts at 1 and branch stays
    /// below 4096. Library ID reaches 1048575 and item type is two hex digits. Item ID is either a
    /// number within the ulong range or at most 16 ASCII characters.
    /// </summary>
    [Theory]
    [InlineData(ThreeMField.SetMember, "15", true)]
    [InlineData(ThreeMField.SetMember, "16", false)]
    [InlineData(ThreeMField.SetSize, "0", false)]
    [InlineData(ThreeMField.BranchId, "4096", false)]
    [InlineData(ThreeMField.LibraryId, "1048575", true)]
    [InlineData(ThreeMField.ItemType, "0A", true)]
    [InlineData(ThreeMField.ItemType, "100", false)]
    [InlineData(ThreeMField.VariableData, "123456789", false)]
    [InlineData(ThreeMField.ItemId, "18446744073709551615", true)]
    [InlineData(ThreeMField.ItemId, "18446744073709551616", false)]
    [InlineData(ThreeMField.ItemId, "ABCDEFGHIJKLMNOP", true)]
    [InlineData(ThreeMField.ItemId, "ABCDEFGHIJKLMNOPQ", false)]
    [InlineData(ThreeMField.ItemId, "AB\u00e9", false)]
    public void ThreeMFieldValidation(string key, string value, bool valid) =>
        Assert.Equal(valid, TagFieldValidator.ForThreeM(key, 4)!(value) is null);

    /// <summary>
    /// Set information is split evenly into total then part. So "1003" is total 10, part 3, while
    /// "23" fails because part 3 exceeds total 2. An odd length such as "123" fails, and so does a
    /// total of 256.
    /// </summary>
    [Theory]
    [InlineData(NisoField.SetInformation, "32", true)]
    [InlineData(NisoField.SetInformation, "23", false)]
    [InlineData(NisoField.SetInformation, "1003", true)]
    [InlineData(NisoField.SetInformation, "0903", false)]
    [InlineData(NisoField.SetInformation, "255255", true)]
    [InlineData(NisoField.SetInformation, "256001", false)]
    [InlineData(NisoField.SetInformation, "123", false)]
    [InlineData(NisoField.PrimaryItemId, "Caf\u00e9", false)]
    [InlineData(NisoField.OwnerLibrary, "US-ABCDEFGHIJKLMN", false)]
    [InlineData(NisoField.Gs1Identifier, "123456789012", false)]
    [InlineData(NisoField.Gs1Identifier, "1234567890123", true)]
    [InlineData(NisoField.OnixMediaFormat, "ab", false)]
    [InlineData(NisoField.MarcMediaFormat, "ab", true)]
    [InlineData(NisoField.TypeOfUsage, "256", false)]
    [InlineData(NisoField.Title, "Caf\u00e9", true)]
    [InlineData(NisoField.Title, "a\tb", false)]
    public void NisoFieldValidation(string key, string value, bool valid) =>
        Assert.Equal(valid, TagFieldValidator.ForNiso(key)!(value) is null);

    [Fact]
    public void ElementRowsCheckRequiredAndPresentValues()
    {
        // Passing true marks the row as required. An empty value then reports Required, and the
        // row cannot be made absent.
        var required = new TagElementViewModel(NisoField.PrimaryItemId, "Primary Item Id", "", TagFieldValidator.ForNiso(NisoField.PrimaryItemId), true);
        Assert.Equal("Required", required.ValidationError);
        required.IsPresent = false;
        Assert.True(required.IsPresent);

        var optional = new TagElementViewModel(NisoField.Gs1Identifier, "Gs1 Identifier", null, TagFieldValidator.ForNiso(NisoField.Gs1Identifier));
        // An absent row's value is not checked until the row is made present. Making it absent
        // again keeps the typed text but disables it.
        optional.Value = "12";
        Assert.False(optional.HasError);
        optional.IsPresent = true;
        Assert.True(optional.HasError);
        optional.IsPresent = false;
        Assert.Equal((false, false, "12"), (optional.HasError, optional.ValueEnabled, optional.Value));

        // Built with no validator. A locked row disables value editing whatever its presence.
        var locked = new TagElementViewModel(NisoField.Title, "Title", "T") { IsLocked = true };
        Assert.False(locked.ValueEnabled);
    }

    [Fact]
    public void SetInformationRowSplitsAndJoinsTotalAndPart()
    {
        // "1205" splits into total "12" and part "05". Setting both parts rebuilds Value as "32"
        // without padding.
        var row = new NisoSetInfoViewModel("Set Information", "1205");
        Assert.Equal(("12", "05", "1205"), (row.TotalStr, row.PartStr, row.Value));

        (row.TotalStr, row.PartStr) = ("3", "2");
        Assert.Equal("32", row.Value);
        row.PartStr = "5";
        Assert.Equal("Must be ≤ total (3)", row.PartError);
        // A total of 300 is out of range, so Value becomes empty and the row reports an error.
        row.TotalStr = "300";
        Assert.Equal(("", true), (row.Value, row.HasError));

        // A null value gives an absent row with no error. Making it present then requires a total.
        var absent = new NisoSetInfoViewModel("Set Information", null!);
        Assert.Equal((false, false), (absent.IsPresent, absent.HasError));
        absent.IsPresent = true;
        Assert.Equal("Required", absent.TotalError);
    }

    private static TagDataModel ThreeM(byte map, params (string Key, string Value)[] fields) => new()
    {
        Format = TagFormat.ThreeM,
        ThreeMMapVersion = map,
        Elements = fields.ToDictionary(f => f.Key, f => (string?)f.Value),
    };

    [Fact]
    public void ThreeMToNisoKeepsIdAndSetAndWarnsOfTheRest()
    {
        var source = ThreeM(3, (ThreeMField.ItemId, "1234"), (ThreeMField.SetMember, "5"), (ThreeMField.SetSize, "12"),
            (ThreeMField.ItemType, "0A"), (ThreeMField.LibraryId, "7"), (ThreeMField.VariableData, "00000001"));

        var result = TagFormatConverter.Convert(source, TagFormat.Niso, 0);

        // Set size 12 and member 5 join as "1205", the part padded to the total's width.
        Assert.Equal(("1234", "1205"), (result.Model.ItemCode, result.Model.Elements[NisoField.SetInformation]));
        // The other three fields are dropped with a warning each, leaving only OID 1 and OID 4,
        // the set information.
        Assert.Equal(3, result.Warnings.Count);
        Assert.Equal([1, 4], result.Model.NisoElements!.Keys.Order());
    }

    [Fact]
    public void NisoToThreeMMapsSetInformationAndChecksTheItemId()
    {
        TagDataModel Niso(string id, string setInfo, string? owner = null) => new()
        {
            Format = TagFormat.Niso,
            Elements = new Dictionary<string, string?>
            {
                [NisoField.PrimaryItemId] = id, [NisoField.SetInformation] = setInfo, [NisoField.OwnerLibrary] = owner,
            },
        };

        // Map 3 does not take the letters in "AB12", so no item code carries over. Item type falls
        // back to "00".
        var numeric = TagFormatConverter.Convert(Niso("AB12", "1003", "US-X"), TagFormat.ThreeM, 3);
        Assert.Null(numeric.Model.ItemCode);
        Assert.Equal(("10", "3", "00"), (numeric.Model.Elements[ThreeMField.SetSize], numeric.Model.Elements[ThreeMField.SetMember], numeric.Model.Elements[ThreeMField.ItemType]));
        Assert.Equal(2, numeric.Warnings.Count);

        // Map 4 keeps the first 16 characters of the 20-character ID, and set information 200/100
        // ends as set size "1".
        var alpha = TagFormatConverter.Convert(Niso("ABCDEFGHIJKLMNOPQRST", "200100"), TagFormat.ThreeM, 4);
        Assert.Equal("ABCDEFGHIJKLMNOP", alpha.Model.ItemCode);
        Assert.Equal("1", alpha.Model.Elements[ThreeMField.SetSize]);
        Assert.Equal(2, alpha.Warnings.Count);
    }

    [Fact]
    public void FieldLocksFollowTheBlocksTheFieldsOccupy()
    {
        // With map 4 the item ID lies in block 4, with map 3 it does not, and null flags never
        // lock a field.
        var blockFourLocked = new bool[7];
        blockFourLocked[4] = true;
        Assert.True(TagLock.FieldLocked(ThreeM(4), ThreeMField.ItemId, blockFourLocked));
        Assert.False(TagLock.FieldLocked(ThreeM(3), ThreeMField.ItemId, blockFourLocked));
        Assert.False(TagLock.FieldLocked(ThreeM(4), ThreeMField.ItemId, null));

        // OID 1 fills bytes 0–11, so OID 3 starts in block 3.
        var niso = new NisoTagParser().TryDecode(NisoTagEncoder.Encode(new TagDataModel
        {
            NisoElements = new Dictionary<int, NisoRawElement>
            {
                [1] = NisoTagEncoder.EncodeElement(1, "ABCDEFGHIJ"), [3] = NisoTagEncoder.EncodeElement(3, "US-X"),
            },
        }), 0x06)!;
        var blockThreeLocked = new bool[8];
        blockThreeLocked[3] = true;
        Assert.True(TagLock.FieldLocked(niso, NisoField.OwnerLibrary, blockThreeLocked));
        Assert.False(TagLock.FieldLocked(niso, NisoField.PrimaryItemId, blockThreeLocked));

        // The two-element NISO payload fills 5 blocks. 29 data bytes need 8 four-byte blocks,
        // since 29 / 4 rounds up to 8. An empty model has none.
        Assert.Equal((5ul, 8ul, 0ul), (TagLock.PayloadBlockCount(niso), TagLock.PayloadBlockCount(new TagDataModel { DataByteLength = 29 }),
            TagLock.PayloadBlockCount(new TagDataModel())));
        // Only the sixth flag is set, past the five payload blocks, so no payload block counts as
        // locked.
        Assert.False(TagLock.AnyPayloadBlockLocked(niso, new bool[] { false, false, false, false, false, true }));
        Assert.True(TagLock.AnyPayloadBlockLocked(new TagDataModel(), new bool[] { false, true }));
    }

    /// <summary>
    /// Each case pairs an OID and value with the compaction the encoder must choose. OID 1 is also
    /// written, since the payload always carries an item ID.
    /// </summary>
    [Theory]
    [InlineData(4, "1205", 1)]
    [InlineData(4, "12A", 6)]
    [InlineData(17, "Caf\u00e9 au lait", 6)]
    [InlineData(1, "€ 5", 7)]
    public void NisoElementsEncodeAndParseBack(int oid, string value, int compaction)
    {
        var element = NisoTagEncoder.EncodeElement(oid, value);
        var bytes = NisoTagEncoder.Encode(new TagDataModel
        {
            NisoElements = new Dictionary<int, NisoRawElement> { [1] = NisoTagEncoder.EncodeElement(1, "ID"), [oid] = element },
        });
        var parsed = new NisoTagParser().TryDecode(bytes, 0x06)!;

        // The encoder pads the payload to whole four-byte blocks.
        Assert.Equal(0, bytes.Length % 4);
        Assert.Equal(compaction, element.Compaction);
        Assert.Equal(value, parsed.Elements[NisoField.ByOid[oid]]);
    }
}
