/*
 * Fills the controls from AppSettings.Current when the dialog is built, and writes them back only
 * from Save_Click. Save checks the delay and both AFI codes first. On any failure it shows the
 * message in ErrorText and keeps the dialog open. Only after every check passes does it copy each
 * control into the settings, persist them with Save and close the dialog with a true DialogResult.
 */
using System.Globalization;
using System.Windows;

namespace TagWatch;

/// <summary>
/// Edits AppSettings.Current. Nothing is changed until every entry is valid and Save is clicked,
/// so Cancel or a refused entry leaves the settings as they were.
/// </summary>
public partial class ConfigDialog : Window
{
    public ConfigDialog()
    {
        InitializeComponent();
        var s = AppSettings.Current;
        LicenseKeyBox.Text = s.LicenseKey;
        // The combo boxes list the enum members in declaration order.
        EmissionModeBox.SelectedIndex = (int)s.EmissionMode;
        DelayBox.Text = s.KeyboardDelayMs.ToString();
        // "X2" gives two uppercase hex digits, so 7 shows as "07", which TryParseAfi reads back as
        // the same byte.
        SensitizedAfiBox.Text = s.SensitizedAfi.ToString("X2");
        DesensitizedAfiBox.Text = s.DesensitizedAfi.ToString("X2");
        HistoryModeBox.SelectedIndex = (int)s.HistoryMode;
        LogTagsBox.IsChecked = s.LogTags;
        LogDirectoryBox.Text = s.LogDirectory;
        AdvancedModeBox.IsChecked = s.AdvancedMode;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Zero is accepted and negative numbers are refused. Text such as "1.5" fails TryParse and
        // gets the same message.
        if (!int.TryParse(DelayBox.Text.Trim(), out int delay) || delay < 0)
        {
            ShowError("The delay must be a whole number of milliseconds.");
            return;
        }
        if (!TryParseAfi(SensitizedAfiBox.Text, out byte sensitized) || !TryParseAfi(DesensitizedAfiBox.Text, out byte desensitized))
        {
            ShowError("AFI codes must be hex values from 00 to FF.");
            return;
        }

        var s = AppSettings.Current;
        s.LicenseKey = LicenseKeyBox.Text.Trim();
        // An empty PIN box keeps the PIN already stored. Only a non-empty entry replaces it.
        if (NewPinBox.Password.Length > 0)
            s.SetPin(NewPinBox.Password);
        s.EmissionMode = (EmissionMode)EmissionModeBox.SelectedIndex;
        s.KeyboardDelayMs = delay;
        s.SensitizedAfi = sensitized;
        s.DesensitizedAfi = desensitized;
        s.HistoryMode = (HistoryMode)HistoryModeBox.SelectedIndex;
        // IsChecked is a nullable bool, so comparing with true turns the indeterminate state into
        // false.
        s.LogTags = LogTagsBox.IsChecked == true;
        s.LogDirectory = LogDirectoryBox.Text.Trim();
        s.AdvancedMode = AdvancedModeBox.IsChecked == true;
        s.Save();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static bool TryParseAfi(string text, out byte afi)
    {
        text = text.Trim();
        afi = 0;
        // The length test refuses empty text and anything over two digits. A "0x" prefix is
        // refused too, because "0x7" is three characters long. Without a prefix, "7" gives 0x07
        // and "1F" gives 31.
        return text.Length is 1 or 2 && byte.TryParse(text, NumberStyles.AllowHexSpecifier, null, out afi);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
