/*
 * Runs a tray-resident main window whose grid lists tag sightings, newest first, as ReaderService
 * callbacks add, update, deactivate and remove rows in ScannedTags. Decoded item codes are typed
 * into other applications through KeyboardEmitter, but only while the window is hidden and
 * scanning is enabled. Double-clicking an active row opens TagEditWindow. If the row holds only a
 * partial read, a full read is requested first, and the dialog's choices go back to the reader as
 * lock, AFI or payload write requests. Minimizing or closing hides to the tray; only a
 * PIN-confirmed quit or a Windows session end disposes the tray icon, reader and emitter.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace TagWatch;

public partial class MainWindow : Window
{
    private WinForms.NotifyIcon? _trayIcon;
    private readonly KeyboardEmitter _keyboardEmitter = new();
    private ReaderService? _readerService;
    /// <summary>
    /// Set by WndProc when Windows queries the end of the session, so Window_Closing lets the close
    /// go ahead instead of hiding the window to the tray.
    /// </summary>
    private bool _systemShutdown;
    /// <summary>
    /// Restoring saved values into the controls raises their change handlers; while this is false,
    /// SaveUiState writes nothing, so a half-restored control state cannot overwrite the saved
    /// settings.
    /// </summary>
    private bool _settingsLoaded;
    private WinForms.ToolStripMenuItem? _showHideMenuItem;
    /// <summary>
    /// Serial whose full read is awaited for editing; OnTagDecoded opens the editor when a
    /// non-partial result for it arrives, and CancelEditWait clears it.
    /// </summary>
    private string? _pendingEditIdd;
    private DispatcherTimer? _editWaitTimer;
    /// <summary>
    /// Status text shown before the wait message, put back by CancelEditWait.
    /// </summary>
    private string? _statusBeforeEditWait;
    private const int WM_QUERYENDSESSION = 0x0011;

    /// <summary>
    /// A serial can have several rows, one per sighting, so lookups match on both Snr and IsActive.
    /// </summary>
    public ObservableCollection<Tag> ScannedTags { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        WpfIconHelper.Apply(this);
        // Binding the window to itself lets the XAML bind to ScannedTags.
        DataContext = this;
        InitializeTrayIcon();

        _readerService = new ReaderService
        {
            OnStatusChanged = OnConnectionStatusChanged,
            OnTagAppeared = OnTagAppeared,
            OnTagReactivated = OnTagReactivated,
            OnTagInactive = OnTagInactive,
            OnTagExpired = OnTagExpired,
            OnTagDecoded = OnTagDecoded
        };
        _readerService.Start();
        // The reader already exists here, so a restored security mode reaches it through
        // SecurityMode_SelectionChanged, while SaveUiState still sees _settingsLoaded false and
        // saves nothing.
        SecurityModeBox.SelectedIndex = AppSettings.Current.SecurityModeIndex;
        ScanEnable.IsChecked = AppSettings.Current.ScanWhenMinimized;
        _settingsLoaded = true;
        ApplyAdvancedMode();
        VersionText.Text = "v" + AppVersion();
    }

    /// <summary>
    /// Prefers the informational version and cuts it at the first '+': "1.4.2+abc" gives "1.4.2".
    /// Falls back to the three-part assembly version, then "?"; a '+' at index 0 leaves the string
    /// whole.
    /// </summary>
    private static string AppVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? asm.GetName().Version?.ToString(3) ?? "?";
        var plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }

    /// <summary>
    /// Rerun after the configuration dialog closes with OK, since advanced mode can change there.
    /// </summary>
    private void ApplyAdvancedMode()
    {
        var visible = AppSettings.Current.AdvancedMode ? Visibility.Visible : Visibility.Collapsed;
        TagColumn.Visibility = visible;
        FormatColumn.Visibility = visible;
        ExportHistoryButton.Visibility = visible;
    }

    private void OnTagAppeared(string idd)
    {
        // A fresh active row with an empty item code; OnTagDecoded fills it in once decoding
        // finishes.
        ScannedTags.Insert(0, new Tag
        {
            ScanTime = DateTime.Now,
            Snr = idd,
            ItemCode = "",
            IsActive = true
        });
    }

    private void OnTagReactivated(string idd)
    {
        // A reactivated tag gets a new row instead of reviving its old inactive one, so the
        // history keeps one row per sighting.
        ScannedTags.Insert(0, new Tag
        {
            ScanTime = DateTime.Now,
            Snr = idd,
            ItemCode = "",
            IsActive = true
        });
    }

    private void OnTagInactive(string idd)
    {
        // Walks from the end, the oldest row, and deactivates only the first active match it
        // meets.
        for (int i = ScannedTags.Count - 1; i >= 0; i--)
        {
            if (ScannedTags[i].Snr == idd && ScannedTags[i].IsActive)
            {
                ScannedTags[i].IsActive = false;
                return;
            }
        }
    }

    private void OnTagExpired(string idd)
    {
        // Removes every row with this serial, whether active or not: ReaderService raises this once
        // per tag, when its last sighting, and so each of its rows, is older than the cutoff.
        for (int i = ScannedTags.Count - 1; i >= 0; i--)
        {
            if (ScannedTags[i].Snr == idd)
            {
                ScannedTags.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// True when another active serial already shows this code, so a second tag carrying the same
    /// code types nothing.
    /// </summary>
    private bool IsCodeActiveOnOtherTag(string itemCode, string idd)
    {
        foreach (var tag in ScannedTags)
        {
            if (tag.IsActive && tag.Snr != idd && tag.ItemCode == itemCode)
                return true;
        }

        return false;
    }

    private void OnTagDecoded(TagDecodeResult result)
    {
        // Index 0 is the newest row, so a forward scan updates the latest active sighting of this
        // serial.
        for (int i = 0; i < ScannedTags.Count; i++)
        {
            if (ScannedTags[i].Snr == result.Idd && ScannedTags[i].IsActive)
            {
                // On error the item code column carries the error text, falling back to "Decode
                // error" when none is given.
                ScannedTags[i].ItemCode = result.IsError
                    ? result.ErrorMessage ?? "Decode error"
                    : result.ItemCode;
                ScannedTags[i].IsError = result.IsError;
                ScannedTags[i].TagData = result.TagData;
                ScannedTags[i].RawBytes = result.RawBytes;
                ScannedTags[i].IsPartial = result.IsPartial;
                ScannedTags[i].Afi = result.Afi;
                ScannedTags[i].PendingAfi = result.PendingAfi;
                // A result without lock data keeps the lock state from an earlier result.
                if (result.BlockLocked != null)
                {
                    ScannedTags[i].BlockLocked = result.BlockLocked;
                    ScannedTags[i].IsLocked = TagLock.AnyPayloadBlockLocked(
                        result.TagData, result.BlockLocked);
                }
                // Null TagData gives an empty label, while an Unknown format shows a dash.
                ScannedTags[i].FormatLabel = result.TagData?.Format switch
                {
                    TagFormat.Niso => "NISO",
                    TagFormat.ThreeM => "3M",
                    TagFormat.Unknown => "—",
                    _ => ""
                };
                TagLogger.Log(ScannedTags[i]);
                break;
            }
        }

        if (result.ShouldEmit && result.ItemCode.Length > 0)
        {
            // Keystrokes go out only when the window is hidden, scanning while minimized is
            // checked, and no other active tag shows the same code.
            if (ScanEnable.IsChecked == true && !IsVisible && !IsCodeActiveOnOtherTag(result.ItemCode, result.Idd))
                _keyboardEmitter.Emit(result.ItemCode);
        }

        // A partial result keeps the wait running until a full decode arrives or the timer fires.
        if (_pendingEditIdd == result.Idd && !result.IsPartial)
        {
            // Cancelling first restores the cursor and status before any dialog appears.
            CancelEditWait();
            Tag? target = null;
            for (int i = 0; i < ScannedTags.Count; i++)
            {
                if (ScannedTags[i].Snr == result.Idd && ScannedTags[i].IsActive)
                {
                    target = ScannedTags[i];
                    break;
                }
            }
            if (target?.TagData != null)
            {
                // Deferred with BeginInvoke so the modal editor opens after this callback returns,
                // not inside it.
                Dispatcher.BeginInvoke(() => OpenTagEditor(target));
            }
            else
            {
                MessageBox.Show("The tag could not be read. Keep it on the reader and try again.",
                    "Read Tag", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// The edit then completes in OnTagDecoded, or the four-second timer cancels the wait and
    /// reports a failed read.
    /// </summary>
    private void BeginEditWithFullRead(Tag tag)
    {
        _pendingEditIdd = tag.Snr;
        _readerService?.RequestFullRead(tag.Snr);
        Mouse.OverrideCursor = Cursors.Wait;
        // A wait that replaces an earlier one keeps the status from before that one.
        if (!StatusText.Text.StartsWith("Reading tag"))
            _statusBeforeEditWait = StatusText.Text;
        StatusText.Text = "Reading tag " + tag.Snr + " — keep it on the reader…";
        // Stopping the previous timer leaves only one that can fire.
        _editWaitTimer?.Stop();
        _editWaitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _editWaitTimer.Tick += (_, _) =>
        {
            CancelEditWait();
            MessageBox.Show("The tag could not be read. Keep it on the reader and try again.",
                "Read Tag", MessageBoxButton.OK, MessageBoxImage.Information);
        };
        _editWaitTimer.Start();
    }

    private void CancelEditWait()
    {
        _editWaitTimer?.Stop();
        _editWaitTimer = null;
        _pendingEditIdd = null;
        Mouse.OverrideCursor = null;
        // The saved status is restored only if the wait text is still showing, so a connection
        // update that arrived meanwhile is kept.
        if (_statusBeforeEditWait != null && StatusText.Text.StartsWith("Reading tag"))
            StatusText.Text = _statusBeforeEditWait;
        _statusBeforeEditWait = null;
    }

    private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only active rows with decoded data open the editor; unknown-format tags also need
        // advanced mode.
        if (MainGrid.SelectedItem is Tag tag && tag.IsActive && tag.TagData != null)
        {
            if (tag.TagData.Format == TagFormat.Unknown && !AppSettings.Current.AdvancedMode)
                return;
            if (tag.IsPartial)
            {
                BeginEditWithFullRead(tag);
                return;
            }
            OpenTagEditor(tag);
        }
    }

    private void OpenTagEditor(Tag tag)
    {
        var dlg = new TagEditWindow(tag.Snr, tag.TagData!, tag.RawBytes, tag.Afi, tag.BlockLocked) { Owner = this };
        if (dlg.ShowDialog() != true)
            return;

        // A lock request is sent on its own, and nothing else from the dialog is applied.
        if (dlg.LockRequested)
        {
            _readerService?.RequestLock(tag.Snr, dlg.LockBlockCount);
            return;
        }

        if (dlg.Result != null)
        {
            // The row shows the dialog's data even when editing was off; only the payload write
            // depends on EditingEnabled.
            tag.ItemCode = dlg.Result.ItemCode ?? "";
            tag.IsError = false;
            tag.TagData = dlg.Result;
            tag.FormatLabel = dlg.Result.Format switch
            {
                TagFormat.Niso => "NISO",
                TagFormat.ThreeM => "3M",
                TagFormat.Unknown => "—",
                _ => ""
            };
            if (dlg.AfiResult is { } afi)
            {
                tag.Afi = afi;
                _readerService?.RequestAfiWrite(tag.Snr, afi);
            }
            if (dlg.EditingEnabled)
            {
                _readerService?.RequestPayloadWrite(tag.Snr, dlg.Result);
            }
        }
    }

    private void SecurityMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_readerService == null) return;
        // Index 1 selects sensitize and 2 desensitize; any other, including -1 for no selection,
        // leaves security unchanged.
        _readerService.SecurityMode = SecurityModeBox.SelectedIndex switch
        {
            1 => SecurityMode.Sensitize,
            2 => SecurityMode.Desensitize,
            _ => SecurityMode.NoChange
        };
        SaveUiState();
    }

    private void ScanEnable_Changed(object sender, RoutedEventArgs e) => SaveUiState();

    private void SaveUiState()
    {
        if (!_settingsLoaded) return;
        AppSettings.Current.SecurityModeIndex = SecurityModeBox.SelectedIndex;
        AppSettings.Current.ScanWhenMinimized = ScanEnable.IsChecked == true;
        AppSettings.Current.Save();
    }

    private void Configure_Click(object sender, RoutedEventArgs e) => OpenConfigure();

    private void Quit_Click(object sender, RoutedEventArgs e) => QuitApp();

    private void ClearInactive_Click(object sender, RoutedEventArgs e)
    {
        // Walking backwards keeps RemoveAt from shifting rows not yet visited.
        for (int i = ScannedTags.Count - 1; i >= 0; i--)
            if (!ScannedTags[i].IsActive)
                ScannedTags.RemoveAt(i);
    }

    private void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export History",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"Torvera TagWatch Export - {DateTime.Now:yyyy-MM-dd HHmmss}"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The true argument writes a UTF-8 byte order mark, and every field passes through
            // TagLogger.CsvField. Failures to open or write the file end in the message box below.
            using var sw = new System.IO.StreamWriter(dialog.FileName, false,
                new System.Text.UTF8Encoding(true));
            sw.WriteLine("Time,Tag,Format,Item Code,Security,Status");
            foreach (var tag in ScannedTags)
            {
                sw.WriteLine(string.Join(",",
                    TagLogger.CsvField(tag.ScanTime.ToString("yyyy-MM-dd HH:mm:ss")),
                    TagLogger.CsvField(tag.Snr),
                    TagLogger.CsvField(tag.FormatLabel),
                    TagLogger.CsvField(tag.ItemCode),
                    TagLogger.CsvField(tag.AfiStatus),
                    TagLogger.CsvField(tag.IsActive ? "Active" : "Inactive")));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Export Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnConnectionStatusChanged(ConnectionStatus status, string detail)
    {
        // Any status other than Connected shows the detail text alone, with an orange-red dot.
        if (status == ConnectionStatus.Connected)
        {
            StatusDotBrush.Color = Colors.LimeGreen;
            StatusText.Text = "Connected: " + detail;
        }
        else
        {
            StatusDotBrush.Color = Colors.OrangeRed;
            StatusText.Text = detail;
        }
    }

    private void InitializeTrayIcon()
    {
        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Text = "Torvera TagWatch",
            Visible = true
        };

        var menu = new WinForms.ContextMenuStrip();
        _showHideMenuItem = new WinForms.ToolStripMenuItem("Show", null, (s, e) => ToggleWindow());
        _showHideMenuItem.Font = new Drawing.Font(_showHideMenuItem.Font, Drawing.FontStyle.Bold);
        menu.Items.Add(_showHideMenuItem);
        // The label is refreshed on every open, because the window can also be shown or hidden
        // through other paths.
        menu.Opening += (s, e) => _showHideMenuItem.Text = IsVisible ? "Hide" : "Show";
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.MouseClick += (s, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                ToggleWindow();
        };
    }

    private void ToggleWindow()
    {
        if (IsVisible)
        {
            // Hiding goes through minimizing, which Window_StateChanged turns into Hide and a
            // balloon tip.
            WindowState = WindowState.Minimized;
            _showHideMenuItem!.Text = "Show";
        }
        else
        {
            ShowFromTray();
        }
    }

    public void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Switching Topmost on and off brings the window in front of other applications without
        // pinning it there.
        Topmost = true;
        Topmost = false;
        Focus();
        if (_showHideMenuItem != null)
            _showHideMenuItem.Text = "Hide";
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            _showHideMenuItem!.Text = "Show";
            // The balloon timeout is 2000 milliseconds.
            _trayIcon!.ShowBalloonTip(2000, "Torvera TagWatch", "Running in background", WinForms.ToolTipIcon.Info);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle first exists at this point, so the message hook is attached here.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only records the query; handled stays false, so default processing still answers it.
        if (msg == WM_QUERYENDSESSION)
            _systemShutdown = true;
        return IntPtr.Zero;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_systemShutdown)
        {
            _trayIcon?.Dispose();
            _readerService?.Dispose();
            _keyboardEmitter.Dispose();
        }
        else
        {
            // Outside a session end, closing is cancelled and turned into a minimize to the tray.
            e.Cancel = true;
            WindowState = WindowState.Minimized;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt+F4 arrives as a system key, so SystemKey is checked; it is routed to the PIN-guarded
        // quit instead of the cancellable close.
        if (e.SystemKey == Key.F4 && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
        {
            e.Handled = true;
            QuitApp();
        }
    }

    private void OpenConfigure()
    {
        if (!PromptPin()) return;
        var dlg = new ConfigDialog { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // New settings are applied only when the dialog returns OK.
            _keyboardEmitter.Delay = TimeSpan.FromMilliseconds(AppSettings.Current.KeyboardDelayMs);
            ApplyAdvancedMode();
            _readerService?.RevalidateLicense();
        }
    }

    private void QuitApp()
    {
        // A wrong or cancelled PIN leaves the application running.
        if (!PromptPin()) return;
        _trayIcon?.Dispose();
        _readerService?.Dispose();
        _keyboardEmitter.Dispose();
        Application.Current.Shutdown();
    }

    private bool PromptPin()
    {
        var dlg = new PinDialog { Owner = this };
        dlg.ShowDialog();
        // The result depends only on the dialog's Unlocked flag, not on what ShowDialog returns.
        return dlg.Unlocked;
    }

}
