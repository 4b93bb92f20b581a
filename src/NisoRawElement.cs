namespace TagWatch;

/// <summary>
/// One NISO element as stored: its compaction scheme and compacted bytes. The stream position lets
/// TagLock tell which blocks hold it.
/// </summary>
public class NisoRawElement(int oid, int compaction, byte[] rawBytes)
{
    public int Oid { get; } = oid;
    public int Compaction { get; } = compaction;
    public byte[] RawBytes { get; } = rawBytes;

    /// <summary>
    /// Offset of the element's first byte in the data; -1 for an element that is not on the tag.
    /// </summary>
    public int StreamStart { get; init; } = -1;

    /// <summary>
    /// Offset just past the element's value.
    /// </summary>
    public int StreamEnd { get; init; } = -1;
}
