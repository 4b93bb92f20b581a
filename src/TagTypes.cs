/*
 * Shared enums and the parser contract: TryDecode turns raw tag bytes plus a DSFID byte into a
 * TagDataModel, or returns null when the bytes are not its format.
 */
namespace TagWatch;

public enum ConnectionStatus
{
    Disconnected,
    Connected,
    Unlicensed,
}

public enum EmissionMode
{
    KeyByKey,
    ClipboardEnter,
    ClipboardOnly,
}

public enum HistoryMode
{
    None,
    LastHour,
    SameDay,
}

public interface ITagFormatParser
{
    TagDataModel? TryDecode(byte[] data, byte dsfid);
}

public enum SecurityMode
{
    NoChange,
    Sensitize,
    Desensitize,
}

public enum TagFormat
{
    Unknown,
    Niso,
    ThreeM
}
