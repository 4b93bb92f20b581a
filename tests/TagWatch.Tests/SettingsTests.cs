/*
 * Checks that AppSettings round-trips through AppSettings.FilePath, falls back to defaults when
 * the file is missing or is not JSON, hashes the PIN, and follows the configured AFI codes in
 * LibraryAfi.StatusText. It also checks that LicenseManager refuses bad keys. The settings file
 * and AppSettings.Current are shared by every test in the process. So each test that writes the
 * file deletes it straight after loading, and the test that changes the current AFI codes restores
 * the defaults in a finally block.
 */
using System.Security.Cryptography;
using System.Text;

namespace TagWatch.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackAndAMissingFileGivesDefaults()
    {
        // Expects no settings file yet, so Load gives the default history mode.
        Assert.Equal(HistoryMode.LastHour, AppSettings.Load().HistoryMode);

        var saved = new AppSettings
        {
            SecurityModeIndex = 2, ScanWhenMinimized = true, LicenseKey = "KEY", SensitizedAfi = 0x11,
            HistoryMode = HistoryMode.SameDay, LogTags = true, LogDirectory = "/logs", KeyboardDelayMs = 75,
            EmissionMode = EmissionMode.ClipboardOnly, AdvancedMode = true,
        };
        saved.SetPin("2468");
        saved.Save();
        var loaded = AppSettings.Load();
        // Deleted straight away so later tests again find no file.
        File.Delete(AppSettings.FilePath);

        // DesensitizedAfi was never set, so it must load back as the default. The tuples compare
        // every field in one assertion.
        Assert.Equal(
            (2, true, "KEY", (byte)0x11, LibraryAfi.DefaultDesensitized, HistoryMode.SameDay, true, "/logs", 75, EmissionMode.ClipboardOnly, true),
            (loaded.SecurityModeIndex, loaded.ScanWhenMinimized, loaded.LicenseKey, loaded.SensitizedAfi, loaded.DesensitizedAfi,
             loaded.HistoryMode, loaded.LogTags, loaded.LogDirectory, loaded.KeyboardDelayMs, loaded.EmissionMode, loaded.AdvancedMode));
        Assert.True(loaded.CheckPin("2468"));
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        var loaded = AppSettings.Load();
        File.Delete(AppSettings.FilePath);

        // Broken JSON yields defaults rather than an exception.
        Assert.Equal((LibraryAfi.DefaultSensitized, ""), (loaded.SensitizedAfi, loaded.LicenseKey));
    }

    [Fact]
    public void PinUnlocksAnythingUntilSetThenOnlyItself()
    {
        var settings = new AppSettings();
        // Until a PIN is set, any entry passes.
        Assert.True(settings.CheckPin("whatever"));

        settings.SetPin("1234");

        Assert.True(settings.CheckPin("1234"));
        Assert.False(settings.CheckPin("4321"));
        Assert.False(settings.CheckPin(""));
        // The stored hash must not carry the PIN as plain text.
        Assert.DoesNotContain("1234", settings.PinHash);
    }

    [Fact]
    public void AfiStatusFollowsTheConfiguredCodes()
    {
        var settings = AppSettings.Current;
        settings.SensitizedAfi = 0x30;
        settings.DesensitizedAfi = 0x31;
        try
        {
            Assert.Equal("Sensitized", LibraryAfi.StatusText(0x30));
            Assert.Equal("Desensitized", LibraryAfi.StatusText(0x31));
            // Once the configured codes change, the default sensitized code is reported as Invalid
            // with its hex value.
            Assert.Equal("Invalid (0x07)", LibraryAfi.StatusText(LibraryAfi.DefaultSensitized));
            // An unread AFI gives empty text.
            Assert.Equal("", LibraryAfi.StatusText(null));
        }
        finally
        {
            settings.SensitizedAfi = LibraryAfi.DefaultSensitized;
            settings.DesensitizedAfi = LibraryAfi.DefaultDesensitized;
        }
    }

    [Fact]
    public void LicenseRefusesEmptyMalformedAndForeignKeys()
    {
        const string serial = "5A3C0001";
        using var otherVendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A base64 signature over the serial from a freshly made P-256 key. It is well formed but
        // made with a key of the test's own, so it must be refused.
        string foreign = Convert.ToBase64String(otherVendor.SignData(Encoding.UTF8.GetBytes(serial), HashAlgorithmName.SHA256));

        Assert.False(LicenseManager.IsValid(serial, ""));
        Assert.False(LicenseManager.IsValid(serial, null));
        Assert.False(LicenseManager.IsValid(serial, "not base64 at all!"));
        Assert.False(LicenseManager.IsValid(serial, Convert.ToBase64String(new byte[64])));
        Assert.False(LicenseManager.IsValid(serial, foreign));
    }
}
