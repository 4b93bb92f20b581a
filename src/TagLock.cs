/*
 * Works out whether a tag field, or the whole payload, falls in write-locked blocks, given a lock
 * flag per 4-byte block counted from the payload start. FieldLocked turns a field into a byte
 * range, then RangeLocked checks every block that range touches. A NISO element's range comes from
 * its recorded stream offsets, and a ThreeM field's range comes from a fixed table chosen by map
 * version. Unknown fields and missing lock data both count as unlocked.
 */
namespace TagWatch;

/// Maps tag fields to the payload bytes they occupy, so editors can tell which
/// fields sit in write-locked blocks.
internal static class TagLock
{
    internal const int BlockSize = 4;

    public static bool RangeLocked(bool[]? blockLocked, int startByte, int lenBytes)
    {
        if (blockLocked is null || lenBytes <= 0 || startByte < 0) return false;
        // Both ends are turned into block indices, so a range across a boundary checks both
        // blocks; start 3 with length 2 covers bytes 3–4, which are blocks 0 and 1.
        int firstBlock = startByte / BlockSize;
        int lastBlock  = (startByte + lenBytes - 1) / BlockSize;
        // Blocks beyond the end of the array count as unlocked instead of being indexed.
        for (int block = firstBlock; block <= lastBlock && block < blockLocked.Length; block++)
        {
            if (blockLocked[block]) return true;
        }
        return false;
    }

    public static bool AnyPayloadBlockLocked(TagDataModel? model, bool[]? blockLocked)
    {
        if (blockLocked is null) return false;
        int length = model?.DataByteLength ?? 0;
        if (length > 0) return RangeLocked(blockLocked, 0, length);
        // With no known payload length, any locked block at all counts as locking the payload.
        return Array.Exists(blockLocked, x => x);
    }

    public static ulong PayloadBlockCount(TagDataModel? model)
    {
        int length = model?.DataByteLength ?? 0;
        // Rounds up to whole blocks, so 17 bytes give 5 blocks.
        if (length > 0) return (ulong)((length + BlockSize - 1) / BlockSize);
        return 0;
    }

    public static bool FieldLocked(TagDataModel model, string fieldKey, bool[]? blockLocked)
    {
        if (blockLocked is null) return false;
        var (start, length) = FieldRange(model, fieldKey);
        return RangeLocked(blockLocked, start, length);
    }

    private static (int Start, int Length) FieldRange(TagDataModel model, string fieldKey)
    {
        if (model.Format == TagFormat.Niso)
        {
            // The key's index in NisoField.ByOid is used as its OID; a key that isn't found gives
            // -1 and falls through to the unlocked result.
            int oid = Array.IndexOf(NisoField.ByOid, fieldKey);
            if (oid >= 1 && model.NisoElements is not null
                && model.NisoElements.TryGetValue(oid, out var raw) && raw.StreamStart >= 0)
                return (raw.StreamStart, raw.StreamEnd - raw.StreamStart);
            return (-1, 0);
        }
        if (model.Format == TagFormat.ThreeM)
            return ThreeMRange(fieldKey, model.ThreeMMapVersion);
        return (-1, 0);
    }

    /// <summary>
    /// SetMember and SetSize both report byte 1, and BranchId and LibraryId both report bytes
    /// 20–23, so a lock on one shows on the other; ItemId spans 16 bytes on map version 4 and 8
    /// otherwise.
    /// </summary>
    private static (int Start, int Length) ThreeMRange(string field, byte mapVersion) => field switch
    {
        ThreeMField.SetMember    => (1, 1),
        ThreeMField.SetSize      => (1, 1),
        ThreeMField.ItemType     => (3, 1),
        ThreeMField.ItemId       => (4, mapVersion == 4 ? 16 : 8),
        ThreeMField.BranchId     => (20, 4),
        ThreeMField.LibraryId    => (20, 4),
        ThreeMField.VariableData => (24, 4),
        _                        => (-1, 0),
    };
}
