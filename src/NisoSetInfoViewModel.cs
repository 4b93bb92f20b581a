using System.Linq;

namespace TagWatch;

/// The Set Information element is stored on tag as a digit string: total
/// followed by part, both of the same width (one, two or three digits).
/// The form shows it split into two numeric fields and joins them back on
/// edit; blank or unparseable input reads back as "" so the normal
/// present-blank rules still apply.
public class NisoSetInfoViewModel : TagElementViewModel
{
    /// <summary>
    /// The raw text is kept so invalid input stays editable.
    /// </summary>
    private string _totalStr;
    private string _partStr;

    public NisoSetInfoViewModel(string displayName, string initialValue)
        : base(NisoField.SetInformation, displayName, initialValue, null, false)
    {
        var (total, part) = ParseSetInfo(initialValue);
        _totalStr = total;
        _partStr = part;
        // The error texts depend on the base IsPresent flag, so refresh them
        // whenever it changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IsPresent)) return;
            OnPropertyChanged(nameof(TotalError));
            OnPropertyChanged(nameof(PartError));
            OnPropertyChanged(nameof(HasError));
        };
    }

    public string TotalStr
    {
        get => _totalStr;
        set
        {
            if (_totalStr == value) return;
            _totalStr = value;
            OnPropertyChanged(nameof(TotalStr));
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(TotalError));
            // A total change also refreshes PartError, because the part's upper bound depends on
            // the total.
            OnPropertyChanged(nameof(PartError));
        }
    }

    public string PartStr
    {
        get => _partStr;
        set
        {
            if (_partStr == value) return;
            _partStr = value;
            OnPropertyChanged(nameof(PartStr));
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(HasError));
            // TotalError is not refreshed because the total does not depend on the part.
            OnPropertyChanged(nameof(PartError));
        }
    }

    public string? TotalError => IsPresent ? ValidateTotalStr(_totalStr) : null;
    public string? PartError => IsPresent ? ValidatePartStr(_totalStr, _partStr) : null;

    public override string Value
    {
        // Out-of-range or non-numeric fields give "", for example a total of 300.
        get => CombineSetInfo(_totalStr, _partStr) ?? "";
        // Writes are ignored; the value is always derived from the two fields.
        set { }
    }

    public override bool HasError => IsPresent && (TotalError != null || PartError != null);

    private static (string total, string part) ParseSetInfo(string s)
    {
        if (string.IsNullOrEmpty(s) || !s.All(char.IsAsciiDigit))
            return ("", "");
        // Any other length gives blanks, for example "123". "0302" splits into "03" and "02",
        // which combine back as "32".
        return s.Length switch
        {
            2 => (s[0].ToString(), s[1].ToString()),
            4 => (s[..2], s[2..]),
            6 => (s[..3], s[3..]),
            _ => ("", "")
        };
    }

    // Total is one digit for 1–9, two digits for 10–99 and three digits for
    // 100–255; part uses the same width. Totals below 10 are never zero-filled.
    private static string? CombineSetInfo(string total, string part)
    {
        // For example, 3 and 2 give "32", 12 and 5 give "1205", and 120 and 7 give "120007".
        if (!int.TryParse(total, out var t) || !int.TryParse(part, out var p)) return null;
        return t switch
        {
            >= 1 and <= 9 => $"{t}{p}",
            >= 10 and <= 99 => $"{t:D2}{p:D2}",
            >= 100 and <= 255 => $"{t:D3}{p:D3}",
            _ => null
        };
    }

    private static string? ValidateTotalStr(string s)
    {
        if (s.Length == 0) return "Required";
        if (!int.TryParse(s, out var v) || v < 1 || v > 255) return "Must be 1–255";
        return null;
    }

    private static string? ValidatePartStr(string totalStr, string s)
    {
        if (s.Length == 0) return "Required";
        if (!int.TryParse(s, out var p) || p < 1) return "Must be ≥ 1";
        // If the total does not parse, the bound is skipped and only the total's own error is
        // shown.
        if (int.TryParse(totalStr, out var t) && p > t) return $"Must be ≤ total ({t})";
        return null;
    }
}
