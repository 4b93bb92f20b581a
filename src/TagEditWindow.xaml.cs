/*
 * Shows a tag's header, AFI and fields as editable rows. Results are handed back through
 * properties rather than written to the tag. _shown records which format and map version the rows
 * hold. ShowRows sets it, and BuildModel and Format_SelectionChanged read it, so a format switch
 * rebuilds a model from the current rows, converts it and redraws. Save checks the rows and
 * trial-encodes the model before setting Result and AfiResult. Lock sets LockRequested and
 * LockBlockCount instead. Both close with a true DialogResult.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace TagWatch;

/// <summary>
/// Edits one tag: its security AFI, its fields in NISO or 3M form, and the lock of its payload
/// blocks. Nothing is written here; MainWindow hands the results to the reader service, which
/// writes them on the tag's next cycle.
/// </summary>
public partial class TagEditWindow : Window
{
    /// <summary>
    /// The row order used for 3M tags.
    /// </summary>
    private static readonly string[] ThreeMKeys =
    [
        ThreeMField.ItemId, ThreeMField.SetMember, ThreeMField.SetSize, ThreeMField.ItemType,
        ThreeMField.BranchId, ThreeMField.LibraryId, ThreeMField.VariableData,
    ];

    /// <summary>
    /// In the order of FormatBox's items. A NISO model has map version 0.
    /// </summary>
    private static readonly (TagFormat Format, byte MapVersion)[] FormatChoices =
        [(TagFormat.Niso, 0), (TagFormat.ThreeM, 3), (TagFormat.ThreeM, 4)];

    /// <summary>
    /// The tag as read. It is returned unchanged when editing is off or the format is Unknown, and
    /// it alone sets the lock block count.
    /// </summary>
    private readonly TagDataModel _tagData;
    private readonly byte? _afi;
    /// <summary>
    /// Per-block lock flags, which may be null. ShowRows passes them to TagLock.FieldLocked to lock
    /// rows.
    /// </summary>
    private readonly bool[]? _blockLocked;
    private readonly ObservableCollection<TagElementViewModel> _rows = new();
    /// <summary>
    /// Compared with FormatChoices entries to decide whether a selection needs a conversion.
    /// </summary>
    private (TagFormat Format, byte MapVersion) _shown;

    public bool LockRequested { get; private set; }
    public ulong LockBlockCount { get; private set; }
    public TagDataModel? Result { get; private set; }
    /// <summary>
    /// Null means the AFI should stay as it is.
    /// </summary>
    public byte? AfiResult { get; private set; }
    public bool EditingEnabled => EditTagData.IsChecked == true;

    public TagEditWindow(string snr, TagDataModel tagData, byte[]? rawBytes, byte? afi, bool[]? blockLocked)
    {
        InitializeComponent();
        _tagData = tagData;
        _afi = afi;
        _blockLocked = blockLocked;

        SerialText.Text = "Tag " + snr;
        FormatText.Text = "Format: " + tagData.Format switch
        {
            TagFormat.Niso => "NISO",
            TagFormat.ThreeM => $"3M (map {tagData.ThreeMMapVersion})",
            _ => "Unknown",
        };
        // BitConverter.ToString joins bytes with dashes, as in "0A-1B", and the replace turns that
        // into "0A 1B".
        RawText.Text = rawBytes is null ? "" : BitConverter.ToString(rawBytes).Replace('-', ' ');
        AfiStatusText.Text = "Now: " + LibraryAfi.StatusText(afi);
        // A null AFI, or one matching neither configured code, selects nothing. A later Save then
        // reports no AFI change.
        SecurityBox.SelectedIndex = afi == LibraryAfi.Sensitized ? 0 : afi == LibraryAfi.Desensitized ? 1 : -1;

        FieldsList.ItemsSource = _rows;
        ShowRows(tagData);
        // Set after the rows, so Format_SelectionChanged sees the format already shown and
        // converts nothing. An Unknown tag selects nothing.
        FormatBox.SelectedIndex = Array.IndexOf(FormatChoices, _shown);

        ulong blockCount = TagLock.PayloadBlockCount(tagData);
        // Needs a flag for every payload block. For example, 5 payload blocks with 28 flags whose
        // first five are true count as all locked. Null flags, or fewer flags than blocks, never
        // count as all locked.
        bool allLocked = blockLocked is not null && blockCount <= (ulong)blockLocked.Length
                         && blockLocked.Take((int)blockCount).All(locked => locked);
        // Locking is offered only when the payload has blocks and at least one is not known to be
        // locked.
        LockButton.IsEnabled = blockCount > 0 && !allLocked;
    }

    // ------------------------------------------------------------------
    // Rows
    // ------------------------------------------------------------------

    private void ShowRows(TagDataModel model)
    {
        // Recorded before the rows are rebuilt, so BuildModel always reads the format the rows
        // were built for.
        _shown = (model.Format, model.ThreeMMapVersion);
        _rows.Clear();
        // A key's OID is its index in NisoField.ByOid, so skipping entry 0 makes the rows start at
        // OID 1. An Unknown format gets no rows.
        string[] keys = model.Format switch
        {
            TagFormat.Niso => NisoField.ByOid[1..],
            TagFormat.ThreeM => ThreeMKeys,
            _ => [],
        };
        foreach (var key in keys)
        {
            // A key missing from Elements gives a null value, and the row starts absent.
            string? value = model.Elements.GetValueOrDefault(key);
            string name = TagFormatConverter.SplitCamelCase(key);
            bool locked = TagLock.FieldLocked(model, key, _blockLocked);
            // A null value makes the set information row absent, as for the other optional rows.
            _rows.Add(key == NisoField.SetInformation
                ? new NisoSetInfoViewModel(name, value!) { IsLocked = locked }
                : new TagElementViewModel(key, name, value,
                    model.Format == TagFormat.Niso
                        ? TagFieldValidator.ForNiso(key)
                        : TagFieldValidator.ForThreeM(key, model.ThreeMMapVersion),
                    key is NisoField.PrimaryItemId or ThreeMField.ItemId) { IsLocked = locked });
        }
    }

    /// <summary>
    /// The model that the rows hold; an absent row gives a null element.
    /// </summary>
    private TagDataModel BuildModel()
    {
        // An Unknown tag has no rows to build from, so the model as read goes back.
        if (_shown.Format == TagFormat.Unknown) return _tagData;
        // Absent rows still add their key with a null value, so Elements covers every shown key.
        var elements = _rows.ToDictionary(r => r.Key, r => r.IsPresent ? r.Value : null);
        if (_shown.Format == TagFormat.ThreeM)
            return new TagDataModel { Format = TagFormat.ThreeM, Elements = elements, ThreeMMapVersion = _shown.MapVersion };

        static int Oid(string key) => Array.IndexOf(NisoField.ByOid, key);
        return new TagDataModel
        {
            Format = TagFormat.Niso,
            Elements = elements,
            NisoElements = _rows.Where(r => r.IsPresent)
                .ToDictionary(r => Oid(r.Key), r => NisoTagEncoder.EncodeElement(Oid(r.Key), r.Value)),
        };
    }

    private void Format_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This also stops the selection made in the constructor, and a reselection of the shown
        // format, from converting anything.
        if (FormatBox.SelectedIndex < 0 || FormatChoices[FormatBox.SelectedIndex] == _shown) return;
        var (format, mapVersion) = FormatChoices[FormatBox.SelectedIndex];
        // The conversion starts from the current rows, not the tag as read, so edits survive a
        // format switch.
        var conversion = TagFormatConverter.Convert(BuildModel(), format, mapVersion);
        ShowRows(conversion.Model);
        // Replaces earlier warnings. A conversion with no warnings clears the text.
        WarningsText.Text = string.Join(Environment.NewLine, conversion.Warnings);
    }

    // ------------------------------------------------------------------
    // Buttons
    // ------------------------------------------------------------------

    private void Lock_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Locking the tag data cannot be undone. Lock it now?", "Lock Tag Data",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        LockRequested = true;
        // Counted from the tag as read, not from edited rows.
        LockBlockCount = TagLock.PayloadBlockCount(_tagData);
        DialogResult = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // With editing off, the model as read goes back untouched and only the security choice can
        // change anything.
        TagDataModel result = _tagData;
        if (EditingEnabled)
        {
            if (_rows.Any(r => r.HasError))
            {
                MessageBox.Show("Correct the marked fields before saving.", "Edit Tag",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var model = BuildModel();
            try
            {
                // The encoded bytes are discarded. The call only tests whether the model encodes,
                // and its InvalidOperationException message is shown while the dialog stays open.
                TagDecoder.Encode(model);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Edit Tag", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            result = model;
        }

        byte? chosen = SecurityBox.SelectedIndex switch
        {
            0 => LibraryAfi.Sensitized,
            1 => LibraryAfi.Desensitized,
            _ => null,
        };
        // Choosing the AFI the tag already has gives null. For example, a sensitized tag left on
        // Sensitized asks for no write.
        AfiResult = chosen != _afi ? chosen : null;
        Result = result;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
