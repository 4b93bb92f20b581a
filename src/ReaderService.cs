using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using FEDM;

namespace TagWatch;

/// <summary>
/// Tag events are raised through Dispatch, so subscribers run on the UI thread.
/// </summary>
public class ReaderService : IUsbListener, IDisposable
{
    private readonly TagDecoder _decoder = new();
    private FEDM.ReaderModule? _reader;
    private CancellationTokenSource? _inventoryCts;
    private Task? _inventoryTask;

    // ------------------------------------------------------------------
    // Pending-write queues. Written from UI thread, drained on inventory
    // thread via ConcurrentDictionary.TryRemove, so the two threads never
    // touch the same FEDM method simultaneously.
    // ------------------------------------------------------------------
    private readonly ConcurrentDictionary<string, byte> _pendingAfiWrites = new();
    private readonly ConcurrentDictionary<string, TagDataModel> _pendingPayloadWrites = new();
    private readonly ConcurrentDictionary<string, byte> _pendingFullReads = new();
    // ulong = how many 4-byte data blocks (starting at block 0) to lock after this
    // cycle's payload write finishes. RequestLock never queues a count of 0.
    private readonly ConcurrentDictionary<string, ulong> _pendingLocks = new();

    // Last time each tag was seen — drives expiry
    private readonly Dictionary<string, DateTime> _lastSeen = new();

    // A tag is only declared Inactive after it has been absent from this many
    // consecutive inventory cycles — not after a fixed wall-clock time.
    private const ulong InactiveMissedCycles = 5;

    // Inventory cycle in which each tag was last seen
    private readonly Dictionary<string, ulong> _lastSeenCycle = new();
    private ulong _cycleCount;

    // Current active state tracking — fires only once per transition
    private readonly HashSet<string> _activeTags = new();

    // AFI each tag should end up with
    private readonly Dictionary<string, byte> _desiredAfi = new();
    private readonly HashSet<string> _readSucceeded = new();

    private volatile SecurityMode _securityMode;
    public SecurityMode SecurityMode { get => _securityMode; set => _securityMode = value; }
    private volatile bool _licensed;

    /// <summary>
    /// The indexer replaces an earlier request for the same tag, so the last request wins. It is
    /// applied only when that tag next shows up in an inventory.
    /// </summary>
    public void RequestAfiWrite(string idd, byte newAfi) =>
        _pendingAfiWrites[idd] = newAfi;

    public void RequestPayloadWrite(string idd, TagDataModel model) =>
        _pendingPayloadWrites[idd] = model;

    public void RequestFullRead(string idd) =>
        _pendingFullReads[idd] = 1;

    public void RequestLock(string idd, ulong blockCount)
    {
        if (blockCount > 0)
            _pendingLocks[idd] = blockCount;
    }

    public ConnectionStatus Status { get; private set; }
    public string DeviceSerial { get; private set; } = "";
    private string _readerName = "";

    // ------------------------------------------------------------------
    // Start / Stop
    // ------------------------------------------------------------------

    public void Start()
    {
        UsbManager.startDiscover(this);
        // Handles entries already queued at start without waiting for the first onUsbEvent.
        DrainQueue();
    }

    // ------------------------------------------------------------------
    // IUsbListener
    // ------------------------------------------------------------------

    public void onUsbEvent() => DrainQueue();

    private void DrainQueue()
    {
        // One USB event can leave several entries; all are handled before returning.
        while (UsbManager.readerCount() > 0)
        {
            var info = UsbManager.popDiscover();
            if (info.isNewReader())
                Connect(info.connector(), info.deviceIdToHexString());
            else if (info.isReaderGone())
                OnDisconnected();
        }
    }

    // ------------------------------------------------------------------
    // Connect
    // ------------------------------------------------------------------

    private void Connect(FEDM.Connector connector, string deviceSerial)
    {
        // A reader may come again without a gone event; its loop ends before its module goes.
        StopInventoryLoop();
        _reader?.Dispose();
        _reader = new FEDM.ReaderModule(FEDM.RequestMode.UniDirectional);
        _reader.connect(connector);

        // On failure _reader stays null, no inventory loop is started and the licence flag is not
        // touched.
        if (_reader.lastError() != 0)
        {
            var errText = _reader.lastErrorStatusText();
            _reader.Dispose();
            _reader = null;
            SetStatus(ConnectionStatus.Disconnected, $"Connect failed: {errText}");
            return;
        }

        DeviceSerial = deviceSerial;
        _readerName  = _reader.info().readerTypeToString();

        // The licence is bound to this reader's serial, so a different reader needs its own key.
        _licensed = LicenseManager.IsValid(deviceSerial, AppSettings.Current.LicenseKey);
        PublishLicenseStatus();
        StartInventoryLoop();
    }

    private void PublishLicenseStatus()
    {
        if (_licensed)
            SetStatus(ConnectionStatus.Connected, $"{_readerName} (S/N {DeviceSerial})");
        else
            SetStatus(ConnectionStatus.Unlicensed, $"{_readerName} S/N {DeviceSerial} — not licensed. Enter the license key in Configuration.");
    }

    /// <summary>
    /// Re-check the configured license key against the *current* reader's serial,
    /// without touching the connection itself. Called right after the Configuration
    /// dialog saves a (possibly new) key — otherwise <see cref="_licensed"/> would keep
    /// its old value for the still-connected reader (OnDisconnected/Connect
    /// are the only other things that update it).
    /// </summary>
    public void RevalidateLicense()
    {
        if (_reader is null) return;   // no reader connected right now, nothing to check against
        _licensed = LicenseManager.IsValid(DeviceSerial, AppSettings.Current.LicenseKey);
        PublishLicenseStatus();
    }

    private void OnDisconnected()
    {
        StopInventoryLoop();
        _reader?.Dispose();
        _reader = null;
        DeviceSerial = "";
        _licensed = false;

        // Mark all active tags inactive
        foreach (var idd in _activeTags)
            Dispatch(() => OnTagInactive?.Invoke(idd));

        _activeTags.Clear();
        _readSucceeded.Clear();
        _desiredAfi.Clear();

        SetStatus(ConnectionStatus.Disconnected, "Reader disconnected — waiting for reconnect");
    }

    // ------------------------------------------------------------------
    // Inventory loop — dedicated thread
    // ------------------------------------------------------------------

    private void StartInventoryLoop()
    {
        _inventoryCts = new CancellationTokenSource();
        var token     = _inventoryCts.Token;
        _inventoryTask = Task.Run(() => InventoryLoop(token), token);
    }

    /// <summary>
    /// Waits for the loop to end, so the reader and the collections are not released under it.
    /// The loop's dispatches are cancelled with it, so a wait on the UI thread cannot deadlock.
    /// </summary>
    private void StopInventoryLoop()
    {
        _inventoryCts?.Cancel();
        try { _inventoryTask?.Wait(); }
        catch (AggregateException) { }   // a loop cancelled before it ran, or inside a dispatch
        _inventoryTask = null;
        _inventoryCts?.Dispose();
        _inventoryCts = null;
    }

    private void InventoryLoop(CancellationToken token)
    {
        // The loop works on the module it started with, even if _reader is later replaced or
        // cleared.
        var reader = _reader;
        if (reader is null) return;

        // Queue mode is what RunInventory's queueItemCount/popItem drain relies on.
        reader.hm().setUsageMode(FEDM.Hm.UsageMode.UseQueue);

        while (!token.IsCancellationRequested)
        {
            // While unlicensed no inventory runs, but each cycle counts as a missed one and
            // CheckInactive still runs, so known tags still go inactive and expire.
            if (_licensed)
            {
                try
                {
                    RunInventory(reader, token);
                }
                catch (Exception)
                {
                    // Loop survives exceptions on individual cycles.
                }
            }
            else _cycleCount++;

            CheckInactive(token);

            // Wait(token) throws on cancel, so StopInventoryLoop ends the loop within one
            // interval.
            try { Task.Delay(InventoryInterval, token).Wait(token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static readonly TimeSpan InventoryInterval = TimeSpan.FromMilliseconds(200);

    // Reads AND writes run together on this one dedicated thread. UI-thread
    // writes are handed off via _pendingAfiWrites / _pendingPayloadWrites /
    // _pendingLocks (drained here via ConcurrentDictionary), so a UI write can
    // never collide with anything else on this reader's hm().
    private void RunInventory(FEDM.ReaderModule reader, CancellationToken token)
    {
        int ret = reader.hm().inventory(true);
        // A return of 148 leads to up to 10 more inventory calls with parameter mode 0x80.
        for (int retry = 0; ret == 148 && retry < 10; retry++)
        {
            var param = new FEDM.InventoryParam();
            param.setMode(0x80, true);
            ret = reader.hm().inventory(true, param);
        }
        // Counted only when inventory returns. A licensed cycle that throws earlier does not
        // advance the missed-cycle count used by CheckInactive.
        _cycleCount++;

        var now    = DateTime.UtcNow;
        // Handlers are collected while draining the queue. Writes, decodes and events run only
        // after every item has been popped.
        var staged = new List<(string idd, FEDM.TagHandler.ThIso15693 handler, bool firstSeen,
                               bool reactivated, TagDataModel? pendingPayload, byte? pendingAfi, bool allowMetadataFallback, ulong lockBlocks)>();

        while (reader.hm().queueItemCount() > 0)
        {
            var item = reader.hm().popItem();
            if (item is null) break;

            var idd        = item.iddToHexString();
            bool firstSeen  = !_lastSeen.ContainsKey(idd);
            // Mutually exclusive with firstSeen: the tag is known but was marked inactive.
            bool reactivated = _lastSeen.ContainsKey(idd) && !_activeTags.Contains(idd);
            // Each request is consumed once, by the first cycle that stages its tag.
            bool hasPendingAfiWrite     = _pendingAfiWrites.TryRemove(idd, out var pendingAfi);
            bool hasPendingPayloadWrite = _pendingPayloadWrites.TryRemove(idd, out var pendingPayload);
            bool hasPendingFullRead     = _pendingFullReads.TryRemove(idd, out _);
            bool hasPendingLock         = _pendingLocks.TryRemove(idd, out var lockBlocks);

            // An explicit AFI request overrides the security mode. The mode only sets a target
            // when a tag first appears or comes back, so changing it does not retarget tags
            // already in the field.
            if (hasPendingAfiWrite)
            {
                _desiredAfi[idd] = pendingAfi;
            }
            else if (firstSeen || reactivated)
            {
                switch (_securityMode)
                {
                    case SecurityMode.Sensitize:   _desiredAfi[idd] = LibraryAfi.Sensitized;    break;
                    case SecurityMode.Desensitize: _desiredAfi[idd] = LibraryAfi.Desensitized; break;
                    default:                       _desiredAfi.Remove(idd);                   break;
                }
            }

            // Clearing this lets a fresh successful read emit again.
            if (firstSeen || reactivated)
                _readSucceeded.Remove(idd);

            // A tag already read, with no target AFI and nothing pending, is only tracked for
            // liveness.
            bool needsProcessing = firstSeen || reactivated || hasPendingPayloadWrite || hasPendingFullRead
                                   || hasPendingLock || !_readSucceeded.Contains(idd)
                                   || _desiredAfi.ContainsKey(idd);
            if (needsProcessing)
            {
                FEDM.TagHandler.ThIso15693? handler = null;
                try { handler = reader.hm().createTagHandler(item) as FEDM.TagHandler.ThIso15693; }
                catch { }

                // For a known tag with no handler, nothing is staged; liveness is still updated
                // below.
                if (handler is null)
                {
                    // The requests taken above wait for the next cycle, unless a newer one came.
                    if (hasPendingPayloadWrite) _pendingPayloadWrites.TryAdd(idd, pendingPayload!);
                    if (hasPendingFullRead)     _pendingFullReads.TryAdd(idd, 1);
                    if (hasPendingLock)         _pendingLocks.TryAdd(idd, lockBlocks);
                    // Only drop all trace of this tag on first discovery — never on a
                    // re-read/reactivation: a momentary handler failure on an already-known
                    // tag must not erase its history/display.
                    if (firstSeen) { _desiredAfi.Remove(idd); item.clear(); continue; }
                }
                else
                {
                    byte? targetAfi = _desiredAfi.TryGetValue(idd, out var t) ? t : null;
                    // A full read or lock request turns off the decoder's metadata fallback for
                    // this cycle.
                    bool allowMetadataFallback = !hasPendingFullRead && !hasPendingLock;
                    staged.Add((idd, handler, firstSeen, reactivated,
                                hasPendingPayloadWrite ? pendingPayload : null, targetAfi, allowMetadataFallback,
                                hasPendingLock ? lockBlocks : 0));
                }
            }
            // else: no event, no staged work — just track liveness below.

            _lastSeen[idd]      = now;
            _lastSeenCycle[idd] = _cycleCount;
            _activeTags.Add(idd);
            item.clear();
        }

        foreach (var (idd, handler, firstSeen, reactivated, pendingPayload, targetAfi, allowMetadataFallback, lockBlocks) in staged)
        {
            if (firstSeen)
                Dispatch(() => OnTagAppeared?.Invoke(idd), token);
            else if (reactivated)
                Dispatch(() => OnTagReactivated?.Invoke(idd), token);

            // Payload first, then lock, so the blocks hold the new payload before they are locked.
            if (pendingPayload is not null)
                TagDecoder.WritePayload(handler, pendingPayload);
            // Lock the requested number of data blocks, after the payload write above.
            if (lockBlocks > 0)
                TagDecoder.LockBlocks(handler, lockBlocks);

            // Decoding after the writes reports the tag's state as it stands after them.
            var result = _decoder.Decode(handler, idd, targetAfi, allowMetadataFallback);
            // Handlers live for one cycle only; a later cycle creates a new one.
            handler.Dispose();

            bool shouldEmit = false;
            if (!result.IsError)
            {
                // ShouldEmit is true only for the first successful read since the tag appeared or
                // came back.
                if (_readSucceeded.Add(idd)) shouldEmit = true;

                // Once the AFI matches, the target is dropped. Until then, needsProcessing keeps
                // the tag staged and retried every cycle.
                if (_desiredAfi.TryGetValue(idd, out var da) && result.Afi == da)
                    _desiredAfi.Remove(idd);
            }

            // pendingAfi computed here so it lands in the same
            // TagDecodeResult that raises OnTagDecoded below — no separate event
            // or UI-side staging needed.
            byte? pendingAfi = null;
            if (!result.IsError && _desiredAfi.TryGetValue(idd, out var desired) && result.Afi != desired)
                pendingAfi = desired;

            var final = result with { ShouldEmit = shouldEmit, PendingAfi = pendingAfi };
            Dispatch(() => OnTagDecoded?.Invoke(final), token);
        }
    }

    public static readonly TimeSpan InactiveTimeout = TimeSpan.FromMilliseconds(1000);

    private void CheckInactive(CancellationToken token)
    {
        // Inactive tags last seen before the history cutoff expire; active tags
        // missing for InactiveMissedCycles consecutive cycles become inactive.
        DateTime cutoff = GetExpiryCutoff();

        List<string>? inactiveNow = null;
        List<string>? expired     = null;

        foreach (var (idd, lastSeen) in _lastSeen)
        {
            bool isActive = _activeTags.Contains(idd);

            // Only inactive tags can expire; an active tag first has to miss enough cycles.
            if (!isActive && lastSeen < cutoff)
                (expired ??= new List<string>()).Add(idd);
            // Measured in consecutive empty inventory cycles rather than wall-clock time.
            else if (isActive && _lastSeenCycle.TryGetValue(idd, out var seenCycle)
                     && _cycleCount - seenCycle >= InactiveMissedCycles)
                (inactiveNow ??= new List<string>()).Add(idd);
        }

        // Changes are applied after the loop because _lastSeen cannot be modified while it is
        // enumerated.
        if (inactiveNow is not null)
        {
            foreach (var idd in inactiveNow)
            {
                _activeTags.Remove(idd);
                _readSucceeded.Remove(idd);
                _desiredAfi.Remove(idd);
                Dispatch(() => OnTagInactive?.Invoke(idd), token);
            }
        }

        if (expired is not null)
        {
            foreach (var idd in expired)
            {
                _lastSeen.Remove(idd);
                _lastSeenCycle.Remove(idd);
                _activeTags.Remove(idd);
                _readSucceeded.Remove(idd);
                _desiredAfi.Remove(idd);
                Dispatch(() => OnTagExpired?.Invoke(idd), token);
            }
        }
    }

    private static DateTime GetExpiryCutoff()
    {
        DateTime utcNow = DateTime.UtcNow;
        // SameDay uses local midnight converted to UTC, to match the UTC times in _lastSeen.
        return AppSettings.Current.HistoryMode switch
        {
            HistoryMode.None    => utcNow - InactiveTimeout,
            HistoryMode.SameDay => DateTime.Today.ToUniversalTime(),
            _                   => utcNow - TimeSpan.FromHours(1),
        };
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private void SetStatus(ConnectionStatus status, string detail)
    {
        Status = status;
        Dispatch(() => OnStatusChanged?.Invoke(status, detail));
    }

    /// <summary>
    /// Invoke blocks until the UI handler returns, so slow handlers delay the next inventory cycle.
    /// A cancelled token drops the call, or ends its wait with OperationCanceledException.
    /// </summary>
    private static void Dispatch(Action action, CancellationToken token = default) =>
        Application.Current.Dispatcher.Invoke(action, DispatcherPriority.Send, token);

    public void Dispose()
    {
        StopInventoryLoop();
        UsbManager.stopDiscover();
        _reader?.Dispose();
    }

    public Action<ConnectionStatus, string>? OnStatusChanged;
    public Action<string>? OnTagAppeared;
    public Action<string>? OnTagReactivated;
    public Action<string>? OnTagInactive;
    public Action<string>? OnTagExpired;
    public Action<TagDecodeResult>? OnTagDecoded;
}
