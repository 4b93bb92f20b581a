// Stand-in for FEIG's reader SDK (FEDM): the reader module, its host mode (inventory and tag
// queue) and the queued tag items. Written from TagWatch's calls, not from the maker's code.
namespace FEDM;

/// <summary>
/// Status codes of the stand-in. 0 is OK, as in every call of the SDK.
/// </summary>
internal static class Status
{
    public const int Ok = 0;
    public const int NoTag = 0x01;
    public const int BlockOutOfRange = 0x02;
    public const int BlockLocked = 0x03;
    public const int NotSupported = 0x04;
    public const int NotConnected = 0x10;
    public const int ReaderNotFound = 0x11;
    public const int MoreData = 148;
}

public enum RequestMode
{
    UniDirectional,
}

public class ReaderModule : IDisposable
{
    private SimulatedReader? _reader;
    private Hm? _hm;
    private int _lastError;

    /// <summary>
    /// The stand-in answers every request directly, so the mode changes nothing.
    /// </summary>
    public ReaderModule(RequestMode mode)
    {
    }

    public int connect(Connector connector)
    {
        if (!connector.Reader.IsPlugged)
            return _lastError = Status.ReaderNotFound;
        _reader = connector.Reader;
        return _lastError = Status.Ok;
    }

    public int lastError() => _lastError;

    public string lastErrorStatusText() => _lastError switch
    {
        Status.Ok => "OK",
        Status.ReaderNotFound => "Reader not found on USB",
        Status.NotConnected => "Not connected",
        _ => $"Error {_lastError}",
    };

    public ReaderInfo info() => new(_reader?.ReaderType ?? "");

    public Hm hm() => _hm ??= new Hm(this);

    /// <summary>
    /// The reader as long as it is connected and still plugged in; null otherwise.
    /// </summary>
    internal SimulatedReader? Reader => _reader is { IsPlugged: true } ? _reader : null;

    public void Dispose() => _reader = null;
}

public class ReaderInfo
{
    private readonly string _readerType;

    internal ReaderInfo(string readerType) => _readerType = readerType;

    public string readerTypeToString() => _readerType;
}

public class InventoryParam
{
    /// <summary>
    /// Bit 0x80 asks for the rest of a reply that did not fit the last one.
    /// </summary>
    public const byte More = 0x80;

    internal byte Mode { get; private set; }

    public void setMode(byte mode, bool on) => Mode = on ? (byte)(Mode | mode) : (byte)(Mode & ~mode);
}

/// <summary>
/// Host mode: inventories queue one item per tag found, which the caller pops.
/// </summary>
public class Hm
{
    /// <summary>
    /// Tags reported in one reply; more give status MoreData, and the rest follow on request.
    /// </summary>
    private const int TagsPerReply = 8;

    private readonly ReaderModule _module;
    private readonly Queue<TagItem> _queue = new();
    private readonly Queue<SimulatedTag> _unreported = new();

    internal Hm(ReaderModule module) => _module = module;

    public enum UsageMode
    {
        UseQueue,
    }

    /// <summary>
    /// Queue mode is the only mode the stand-in has.
    /// </summary>
    public void setUsageMode(UsageMode mode)
    {
    }

    /// <summary>
    /// The stand-in always reports every tag in the field, whatever <paramref name="all"/> says.
    /// </summary>
    public int inventory(bool all) => inventory(all, new InventoryParam());

    public int inventory(bool all, InventoryParam param)
    {
        var reader = _module.Reader;
        if (reader is null) return Status.NotConnected;
        if ((param.Mode & InventoryParam.More) == 0)
        {
            _unreported.Clear();
            foreach (var tag in reader.TagsInField()) _unreported.Enqueue(tag);
        }
        for (int i = 0; i < TagsPerReply && _unreported.Count > 0; i++)
        {
            var tag = _unreported.Dequeue();
            _queue.Enqueue(new TagItem(tag, tag.Dsfid));
        }
        return _unreported.Count > 0 ? Status.MoreData : Status.Ok;
    }

    public int queueItemCount() => _queue.Count;

    public TagItem? popItem() => _queue.Count > 0 ? _queue.Dequeue() : null;

    public TagHandler.ThIso15693 createTagHandler(TagItem item) =>
        new(_module, item.Tag ?? throw new InvalidOperationException("The item was cleared"), item.Dsfid);
}

/// <summary>
/// One tag's inventory reply: its UID and DSFID.
/// </summary>
public class TagItem
{
    internal TagItem(SimulatedTag tag, byte dsfid)
    {
        Tag = tag;
        Dsfid = dsfid;
    }

    internal SimulatedTag? Tag { get; private set; }
    internal byte Dsfid { get; }

    public string iddToHexString() => Tag is null ? "" : Convert.ToHexString(Tag.Uid);

    public void clear() => Tag = null;
}
