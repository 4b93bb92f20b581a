namespace TagWatch;

/// <summary>
/// A tag's payload in field form, shared by the parsers, the encoders, the converter and the editor,
/// so each format is read and written through one shape.
/// </summary>
public class TagDataModel
{
    public TagFormat Format { get; init; }

    /// <summary>
    /// Field key to value; null marks an element that is absent from the tag.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Elements { get; init; } = new Dictionary<string, string?>();

    /// <summary>
    /// NISO only: the elements as encoded, keyed by OID, so a rewrite keeps their compaction.
    /// </summary>
    public IReadOnlyDictionary<int, NisoRawElement>? NisoElements { get; init; }

    /// <summary>
    /// Bytes the payload occupies from block 0; 0 when not known.
    /// </summary>
    public int DataByteLength { get; init; }

    public byte ThreeMMapVersion { get; init; }

    /// <summary>
    /// The code that identifies the item: the NISO primary item id or the 3M item id.
    /// </summary>
    public string? ItemCode => Format switch
    {
        TagFormat.Niso => Elements.GetValueOrDefault(NisoField.PrimaryItemId),
        TagFormat.ThreeM => Elements.GetValueOrDefault(ThreeMField.ItemId),
        _ => null,
    };
}
