// Stand-in for FEIG's reader SDK (FEDM): the simulated reader and tags behind it. These classes are
// the stand-in's own; the SDK has nothing like them.
namespace FEDM;

/// <summary>
/// A USB desk reader and the tags lying in its field.
/// </summary>
public class SimulatedReader
{
    private readonly List<SimulatedTag> _field = new();

    public SimulatedReader(string serial) => Serial = serial;

    public string Serial { get; }
    public string ReaderType { get; init; } = "Simulated ISO 15693 desk reader";
    public bool IsPlugged { get; internal set; } = true;

    public void PlaceTag(SimulatedTag tag)
    {
        lock (_field)
            if (!_field.Contains(tag)) _field.Add(tag);
    }

    public void LiftTag(SimulatedTag tag)
    {
        lock (_field) _field.Remove(tag);
    }

    internal bool InField(SimulatedTag tag)
    {
        lock (_field) return _field.Contains(tag);
    }

    internal List<SimulatedTag> TagsInField()
    {
        lock (_field) return new List<SimulatedTag>(_field);
    }
}

/// <summary>
/// An ISO 15693 tag: 8-byte UID, DSFID, AFI, and memory in blocks, each with its own lock flag.
/// </summary>
public class SimulatedTag
{
    public SimulatedTag(string uidHex, int blockCount = 28, int blockSize = 4)
    {
        Uid = Convert.FromHexString(uidHex);
        if (Uid.Length != 8) throw new ArgumentException("An ISO 15693 UID has 8 bytes", nameof(uidHex));
        BlockSize = blockSize;
        Memory = new byte[blockCount * blockSize];
        Locked = new bool[blockCount];
    }

    public byte[] Uid { get; }
    public byte Dsfid { get; set; }
    public byte Afi { get; set; }
    public int BlockSize { get; }
    public int BlockCount => Locked.Length;
    public byte[] Memory { get; }
    public bool[] Locked { get; }

    /// <summary>
    /// Some tags do not answer Get System Information; readers then only know the inventory reply.
    /// </summary>
    public bool AnswersSystemInformation { get; set; } = true;

    /// <summary>
    /// Sets the DSFID and copies data to the start of memory, as a tag programmed elsewhere.
    /// </summary>
    public SimulatedTag WithData(byte dsfid, byte[] data)
    {
        Dsfid = dsfid;
        Array.Clear(Memory);
        data.CopyTo(Memory, 0);
        return this;
    }
}
