// Stand-in for FEIG's reader SDK (FEDM): ISO 15693 tag commands on the simulated tags. Written from
// TagWatch's calls, not from the maker's code.
namespace FEDM.TagHandler;

/// <summary>
/// Addresses one tag found by an inventory. Each command returns a status, 0 for OK; a tag that has
/// left the field answers no more.
/// </summary>
public class ThIso15693 : IDisposable
{
    private readonly ReaderModule _module;
    private readonly SimulatedTag _tag;
    private readonly byte _inventoryDsfid;
    private bool _disposed;

    internal ThIso15693(ReaderModule module, SimulatedTag tag, byte inventoryDsfid)
    {
        _module = module;
        _tag = tag;
        _inventoryDsfid = inventoryDsfid;
    }

    /// <summary>
    /// The DSFID of the inventory reply, known even when the tag answers nothing else.
    /// </summary>
    public byte dsfid() => _inventoryDsfid;

    public int getSystemInformation(out byte dsfid, out byte afi, out int blockCount, out int blockSize)
    {
        (dsfid, afi, blockCount, blockSize) = (0, 0, 0, 0);
        if (!Reachable()) return Status.NoTag;
        if (!_tag.AnswersSystemInformation) return Status.NotSupported;
        (dsfid, afi, blockCount, blockSize) = (_tag.Dsfid, _tag.Afi, _tag.BlockCount, _tag.BlockSize);
        return Status.Ok;
    }

    public int readMultipleBlocks(int firstBlock, int count, out byte[] data, out bool[] locked)
    {
        data = [];
        locked = [];
        int status = CheckBlocks(firstBlock, count);
        if (status != Status.Ok) return status;
        data = _tag.Memory.AsSpan(firstBlock * _tag.BlockSize, count * _tag.BlockSize).ToArray();
        locked = _tag.Locked.AsSpan(firstBlock, count).ToArray();
        return Status.Ok;
    }

    /// <summary>
    /// Writes count blocks from data, which holds count × block size bytes. Blocks are written in
    /// order, so a locked block stops the write there.
    /// </summary>
    public int writeMultipleBlocks(int firstBlock, int count, byte[] data)
    {
        int status = CheckBlocks(firstBlock, count);
        if (status != Status.Ok) return status;
        if (data.Length != count * _tag.BlockSize) return Status.BlockOutOfRange;
        for (int block = firstBlock; block < firstBlock + count; block++)
        {
            if (_tag.Locked[block]) return Status.BlockLocked;
            Array.Copy(data, (block - firstBlock) * _tag.BlockSize, _tag.Memory, block * _tag.BlockSize, _tag.BlockSize);
        }
        return Status.Ok;
    }

    /// <summary>
    /// Locking cannot be undone; a block already locked answers an error.
    /// </summary>
    public int lockBlock(int block)
    {
        int status = CheckBlocks(block, 1);
        if (status != Status.Ok) return status;
        if (_tag.Locked[block]) return Status.BlockLocked;
        _tag.Locked[block] = true;
        return Status.Ok;
    }

    public int writeAfi(byte afi)
    {
        if (!Reachable()) return Status.NoTag;
        _tag.Afi = afi;
        return Status.Ok;
    }

    public int writeDsfid(byte dsfid)
    {
        if (!Reachable()) return Status.NoTag;
        _tag.Dsfid = dsfid;
        return Status.Ok;
    }

    public void Dispose() => _disposed = true;

    private bool Reachable() => !_disposed && _module.Reader is { } reader && reader.InField(_tag);

    private int CheckBlocks(int firstBlock, int count)
    {
        if (!Reachable()) return Status.NoTag;
        if (firstBlock < 0 || count < 1 || firstBlock + count > _tag.BlockCount) return Status.BlockOutOfRange;
        return Status.Ok;
    }
}
