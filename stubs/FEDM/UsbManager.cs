// Stand-in for FEIG's reader SDK (FEDM), which the package registry does not serve. The reader is a
// device, so this is a simulation: one USB reader that can be plugged in or out, and ISO 15693 tags
// held in memory. Written from TagWatch's calls, not from the maker's code.
namespace FEDM;

public interface IUsbListener
{
    void onUsbEvent();
}

/// <summary>
/// Keeps a queue of USB discovery entries: a reader plugged in or gone. Listeners are told that
/// the queue changed and pop the entries themselves.
/// </summary>
public static class UsbManager
{
    private static readonly object Sync = new();
    private static readonly Queue<UsbDiscoverInfo> Entries = new();
    private static IUsbListener? _listener;

    /// <summary>
    /// The simulated reader that is plugged in when the program starts.
    /// </summary>
    public static SimulatedReader Reader { get; } = new("5A3C0001");

    /// <summary>
    /// Announces the readers already plugged in; the caller drains them without waiting for an
    /// event.
    /// </summary>
    public static void startDiscover(IUsbListener listener)
    {
        lock (Sync)
        {
            _listener = listener;
            if (Reader.IsPlugged)
                Entries.Enqueue(new UsbDiscoverInfo(Reader, isNew: true));
        }
    }

    public static void stopDiscover()
    {
        lock (Sync)
        {
            _listener = null;
            Entries.Clear();
        }
    }

    public static int readerCount()
    {
        lock (Sync) return Entries.Count;
    }

    public static UsbDiscoverInfo popDiscover()
    {
        lock (Sync) return Entries.Dequeue();
    }

    // ------------------------------------------------------------------
    // The stand-in's own control surface
    // ------------------------------------------------------------------

    public static void PlugIn(SimulatedReader reader)
    {
        reader.IsPlugged = true;
        Announce(new UsbDiscoverInfo(reader, isNew: true));
    }

    public static void Unplug(SimulatedReader reader)
    {
        reader.IsPlugged = false;
        Announce(new UsbDiscoverInfo(reader, isNew: false));
    }

    /// <summary>
    /// Entries are queued only while someone discovers, as a real USB watch only reports while it
    /// runs.
    /// </summary>
    private static void Announce(UsbDiscoverInfo entry)
    {
        IUsbListener? listener;
        lock (Sync)
        {
            listener = _listener;
            if (listener is null) return;
            Entries.Enqueue(entry);
        }
        listener.onUsbEvent();
    }
}

public class UsbDiscoverInfo
{
    private readonly SimulatedReader _reader;
    private readonly bool _isNew;

    internal UsbDiscoverInfo(SimulatedReader reader, bool isNew)
    {
        _reader = reader;
        _isNew = isNew;
    }

    public bool isNewReader() => _isNew;
    public bool isReaderGone() => !_isNew;
    public Connector connector() => new(_reader);
    public string deviceIdToHexString() => _reader.Serial;
}

/// <summary>
/// Names the reader that a ReaderModule connects to.
/// </summary>
public class Connector
{
    public Connector(SimulatedReader reader) => Reader = reader;

    internal SimulatedReader Reader { get; }
}
