using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace TagWatch;

/// <summary>
/// The user's settings, kept as JSON in the application-data folder. Loaded once; every part of
/// the program reads the same instance, so a saved change applies everywhere at once.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Where the settings are kept; tests point it at a temporary file.
    /// </summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TagWatch", "settings.json");

    private static AppSettings? _current;
    public static AppSettings Current => _current ??= Load();

    public int SecurityModeIndex { get; set; }
    public bool ScanWhenMinimized { get; set; }
    public bool AdvancedMode { get; set; }
    public string LicenseKey { get; set; } = "";
    public byte SensitizedAfi { get; set; } = LibraryAfi.DefaultSensitized;
    public byte DesensitizedAfi { get; set; } = LibraryAfi.DefaultDesensitized;
    public HistoryMode HistoryMode { get; set; } = HistoryMode.LastHour;
    public bool LogTags { get; set; }
    public string LogDirectory { get; set; } = "";
    public int KeyboardDelayMs { get; set; } = 20;
    public EmissionMode EmissionMode { get; set; } = EmissionMode.KeyByKey;

    /// <summary>
    /// Salt and PBKDF2 hash of the PIN in Base64, "salt:hash"; the PIN itself is never stored.
    /// Empty until a PIN is set.
    /// </summary>
    public string PinHash { get; set; } = "";

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // ------------------------------------------------------------------
    // PIN
    // ------------------------------------------------------------------

    /// <summary>
    /// Until a PIN is set, any entry unlocks.
    /// </summary>
    public bool CheckPin(string pin)
    {
        if (PinHash.Length == 0) return true;
        var parts = PinHash.Split(':');
        return parts.Length == 2 && HashPin(pin, Convert.FromBase64String(parts[0])) == parts[1];
    }

    public void SetPin(string pin)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        PinHash = Convert.ToBase64String(salt) + ":" + HashPin(pin, salt);
    }

    private static string HashPin(string pin, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pin, salt, 100_000, HashAlgorithmName.SHA256, 32));
}
