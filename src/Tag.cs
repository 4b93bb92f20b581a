using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TagWatch;

/// <summary>
/// One placement of a tag on the reader: a row of the main grid and a line of the tag log. Rows
/// change after they are added, so every property raises PropertyChanged.
/// </summary>
public class Tag : INotifyPropertyChanged
{
    private DateTime _scanTime;
    private string _snr = "";
    private string _itemCode = "";
    private bool _isActive;
    private bool _isError;
    private TagDataModel? _tagData;
    private byte[]? _rawBytes;
    private bool _isPartial;
    private byte? _afi;
    private byte? _pendingAfi;
    private bool[]? _blockLocked;
    private bool _isLocked;
    private string _formatLabel = "";
    private string? _lastLoggedSignature;

    public DateTime ScanTime { get => _scanTime; set => Set(ref _scanTime, value); }
    public string Snr { get => _snr; set => Set(ref _snr, value); }
    public string ItemCode { get => _itemCode; set => Set(ref _itemCode, value); }
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    public bool IsError { get => _isError; set => Set(ref _isError, value); }
    public TagDataModel? TagData { get => _tagData; set => Set(ref _tagData, value); }
    public byte[]? RawBytes { get => _rawBytes; set => Set(ref _rawBytes, value); }
    public bool IsPartial { get => _isPartial; set => Set(ref _isPartial, value); }
    public bool[]? BlockLocked { get => _blockLocked; set => Set(ref _blockLocked, value); }
    public bool IsLocked { get => _isLocked; set => Set(ref _isLocked, value); }
    public string FormatLabel { get => _formatLabel; set => Set(ref _formatLabel, value); }
    public string? LastLoggedSignature { get => _lastLoggedSignature; set => Set(ref _lastLoggedSignature, value); }

    public byte? Afi
    {
        get => _afi;
        set { if (Set(ref _afi, value)) OnPropertyChanged(nameof(AfiStatus)); }
    }

    public byte? PendingAfi
    {
        get => _pendingAfi;
        set { if (Set(ref _pendingAfi, value)) OnPropertyChanged(nameof(AfiStatus)); }
    }

    /// <summary>
    /// While an AFI write is pending, the status also names the AFI the tag is being set to.
    /// </summary>
    public string AfiStatus => PendingAfi is null
        ? LibraryAfi.StatusText(Afi)
        : $"{LibraryAfi.StatusText(Afi)} → {LibraryAfi.StatusText(PendingAfi)}".TrimStart();

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
