/*
 * Supplies per-field validation functions that return null for an acceptable value or a
 * user-facing message describing the expected form. ForThreeM and ForNiso switch on a field key
 * and return lambdas that call the helpers below. ForThreeM returns null for unknown keys, so
 * those fields get no validator, while ForNiso falls back to rejecting control characters. Every
 * helper accepts an empty string, which leaves emptiness to the caller's required check.
 */
using System.Numerics;

namespace TagWatch;

/// Per-format value validators for tag element editors. Each factory returns a
/// Func&lt;string, string?&gt; (null = valid, message = error) keyed by field key.
public static class TagFieldValidator
{
    // -- 3M ---------------------------------------------------------------

    public static Func<string, string?>? ForThreeM(string key, byte originalMapVersion) => key switch
    {
        ThreeMField.SetMember    => v => ValidateIntRange(v, 1, 15, "4-bit ordinal, 1–15"),
        ThreeMField.SetSize      => v => ValidateIntRange(v, 1, 15, "4-bit value, 1–15"),
        ThreeMField.ItemType     => v => ValidateHex8(v),
        ThreeMField.BranchId     => v => ValidateIntRange(v, 0, 4095, "12-bit value, 0–4095"),
        ThreeMField.LibraryId    => v => ValidateIntRange(v, 0, 1048575, "20-bit value, 0–1048575"),
        ThreeMField.VariableData => v => ValidateHex(v, 4, "hex up to 8 digits"),
        ThreeMField.ItemId       => v => ValidateThreeMItemId(v, originalMapVersion),
        _                        => null,
    };

    /// <summary>
    /// Values must parse as a long, so sign and whitespace handling follow long.TryParse. For
    /// BranchId, 4095 passes and 4096 fails.
    /// </summary>
    private static string? ValidateIntRange(string value, long min, long max, string hint)
    {
        if (value.Length == 0) return null;
        if (!long.TryParse(value, out long n) || n < min || n > max)
            return $"Must be an integer {min}–{max} ({hint})";
        return null;
    }

    private static string? ValidateHex8(string value)
    {
        if (value.Length == 0) return null;
        // Accepts one or two hex digits in either case, so "1" and "0a" pass and "100" fails.
        if (value.Length > 2 || !IsAllHex(value))
            return $"Must be a 1–2 digit hex value (00–FF), e.g. 01";
        return null;
    }

    private static string? ValidateHex(string value, int maxBytes, string hint)
    {
        if (value.Length == 0) return null;
        // The limit counts two hex digits per byte, so maxBytes 4 allows up to 8 characters; odd
        // lengths are accepted.
        if (value.Length > maxBytes * 2 || !IsAllHex(value))
            return $"Must be a hex string ({hint})";
        return null;
    }

    private static string? ValidateThreeMItemId(string value, byte originalMapVersion)
    {
        if (value.Length == 0) return null;

        // An all-digit ID is read as a number and skips the alphanumeric rules, so a long numeric
        // ID is limited only by the 64-bit range. BigInteger parsing lets values above
        // ulong.MaxValue be reported as out of range.
        bool allDigits = value.All(char.IsAsciiDigit);
        if (allDigits)
        {
            if (!BigInteger.TryParse(value, out var big) || big < 0 || big > ulong.MaxValue)
                return $"Numeric ID must fit in 64 bits (0–{ulong.MaxValue})";
            return null;
        }

        // An ID with any non-digit character is limited to 16 characters of printable ASCII.
        if (value.Length > 16)
            return "Alphanumeric ID must be at most 16 characters";

        if (!value.All(c => c >= ' ' && c < '\x7f'))
            return "Must contain only printable ASCII characters (0x20–0x7E)";

        return null;
    }

    // -- NISO -------------------------------------------------------------

    public static Func<string, string?>? ForNiso(string key) => key switch
    {
        "PrimaryItemId"           => v => ValidatePrintableAscii(v),
        "OwnerLibrary"            => v => ValidateMaxLength(ValidatePrintableAscii(v), v, 16),
        "SetInformation"          => v => ValidateSetInformation(v),
        "IllBorrowingInstitution" => v => ValidateMaxLength(null, v, 16),
        "OnixMediaFormat"         => v => ValidateFixedUpperAlpha(v, 2),
        "MarcMediaFormat"         => v => ValidateFixedLowerAlpha(v, 2),
        "Gs1Identifier"           => v => ValidateFixedDigits(v, 13),
        "TypeOfUsage"             => v => ValidateIntRange(v, 0, 255, "1-byte coded value"),
        "MediaFormat"             => v => ValidateIntRange(v, 0, 255, "1-byte coded value"),
        "SupplyChainStage"        => v => ValidateIntRange(v, 0, 255, "1-byte coded value"),
        _ => v => ValidateNoControlChars(v),
    };

    private static string? ValidateSetInformation(string value)
    {
        // Two-digit: total 1–9 (single digits). Four-digit: total 10–99 (both two-digit zero-padded).
        // Six-digit: total 100–255 (both three-digit zero-padded).
        if (value.Length == 0) return null;
        // The code is a total followed by a part number, with both halves the same width, and the
        // digit count picks that width. For example, "1003" splits into total 10 and part 3.
        if (!value.All(char.IsAsciiDigit)) return "Must be digits only — format: {total}{part#} e.g. 23 = item 2 of 3, 1003 = item 3 of 10";
        return value.Length switch
        {
            2 => ValidateSetInformation2(value[0] - '0', value[1] - '0'),
            4 => ValidateSetInformation4(int.Parse(value[..2]), int.Parse(value[2..])),
            6 => ValidateSetInformation6(int.Parse(value[..3]), int.Parse(value[3..])),
            _ => "Must be 2 digits (≤9 parts), 4 digits (10–99 parts), or 6 digits (100–255 parts)",
        };

        // The part must lie within 1..total; "32" gives total 3 and part 2, which passes, while a
        // leading 0 fails on the total.
        static string? ValidateSetInformation2(int total, int part)
        {
            if (total < 1) return "Total in set must be at least 1";
            if (part < 1 || part > total) return $"Part number must be 1–{total}";
            return null;
        }

        static string? ValidateSetInformation4(int total, int part)
        {
            // A four-digit code with a total under 10 is rejected, so small totals have only the
            // two-digit form.
            if (total < 10 || total > 99) return "Total in set must be 10–99 for a 4-digit code";
            if (part < 1 || part > total) return $"Part number must be 01–{total:D2}";
            return null;
        }

        static string? ValidateSetInformation6(int total, int part)
        {
            // Totals above 255 are rejected, so "256001" fails on the total even though the part
            // is valid.
            if (total < 100 || total > 255) return "Total in set must be 100–255 for a 6-digit code";
            if (part < 1 || part > total) return $"Part number must be 001–{total:D3}";
            return null;
        }
    }

    private static string? ValidatePrintableAscii(string value)
    {
        if (value.Length == 0) return null;
        // Only space through tilde is allowed; tabs, newlines and any non-ASCII character fail.
        if (!value.All(c => c >= ' ' && c < '\x7f'))
            return "Must contain only printable ASCII characters (0x20–0x7E)";
        return null;
    }

    private static string? ValidateNoControlChars(string value)
    {
        if (value.Length == 0) return null;
        // Only characters below 0x20 are rejected, so DEL and non-ASCII text pass.
        if (value.Any(c => c < '\x20'))
            return "Must not contain control characters";
        return null;
    }

    private static string? ValidateMaxLength(string? prior, string value, int max)
    {
        // A message from the earlier check wins, so length is reported only once the content is
        // acceptable.
        if (prior is not null) return prior;
        if (value.Length > max) return $"Maximum {max} characters";
        return null;
    }

    private static string? ValidateFixedUpperAlpha(string value, int length)
    {
        if (value.Length == 0) return null;
        // The length is exact, so with length 2 both "A" and "ABC" fail.
        if (value.Length != length || !value.All(char.IsAsciiLetterUpper))
            return $"Must be exactly {length} uppercase letter(s) (A–Z)";
        return null;
    }

    private static string? ValidateFixedLowerAlpha(string value, int length)
    {
        if (value.Length == 0) return null;
        if (value.Length != length || !value.All(char.IsAsciiLetterLower))
            return $"Must be exactly {length} lowercase letter(s) (a–z)";
        return null;
    }

    private static string? ValidateFixedDigits(string value, int length)
    {
        if (value.Length == 0) return null;
        if (value.Length != length || !value.All(char.IsAsciiDigit))
            return $"Must be exactly {length} digit(s)";
        return null;
    }

    private static bool IsAllHex(string value)
        => value.All(c => char.IsAsciiDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
}
