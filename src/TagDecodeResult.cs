namespace TagWatch;

/// <summary>
/// One cycle's reading of a tag, handed from the inventory thread to the UI as one immutable value.
/// </summary>
public record TagDecodeResult
{
    public string Idd { get; init; } = "";
    public bool IsError { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// "" when the tag carries no item code.
    /// </summary>
    public string ItemCode { get; init; } = "";
    public TagDataModel? TagData { get; init; }
    public byte[]? RawBytes { get; init; }

    /// <summary>
    /// Set when the tag gave no system information and only the first blocks were read.
    /// </summary>
    public bool IsPartial { get; init; }

    /// <summary>
    /// Null when the tag's AFI is not known.
    /// </summary>
    public byte? Afi { get; init; }

    /// <summary>
    /// The AFI the tag is still being set to.
    /// </summary>
    public byte? PendingAfi { get; init; }

    /// <summary>
    /// Lock flag per block read; null when no lock data was read.
    /// </summary>
    public bool[]? BlockLocked { get; init; }

    /// <summary>
    /// True for the first successful read since the tag was placed, the one that is typed.
    /// </summary>
    public bool ShouldEmit { get; init; }
}
