namespace TagWatch;

public static class LibraryAfi
{
    /// <summary>
    /// Fallback codes; the codes in use come from AppSettings.
    /// </summary>
    public const byte DefaultSensitized   = 0x07;
    public const byte DefaultDesensitized = 0xC2;

    /// <summary>
    /// Read from settings on every access, so a changed configuration applies straight away. If
    /// both codes are equal, StatusText reports "Sensitized".
    /// </summary>
    public static byte Sensitized   => AppSettings.Current.SensitizedAfi;
    public static byte Desensitized => AppSettings.Current.DesensitizedAfi;

    /// <summary>
    /// Maps a decoded AFI value to a human-readable library status. Any value that
    /// isn't one of this install's two configured codes gets an explicit
    /// invalid indicator instead of being silently blank or left unmapped.
    /// </summary>
    public static string StatusText(byte? afi) => afi switch
    {
        null => "",
        _ when afi == Sensitized   => "Sensitized",
        _ when afi == Desensitized => "Desensitized",
        _ => $"Invalid (0x{afi.Value:X2})",
    };
}
