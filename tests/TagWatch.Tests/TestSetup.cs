using System.Runtime.CompilerServices;

// AppSettings.Current is shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TagWatch.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Keeps the tests off the user's own settings file.
    /// </summary>
    [ModuleInitializer]
    internal static void PointSettingsAtTempFile() =>
        AppSettings.FilePath = Path.Combine(Path.GetTempPath(), "TagWatchTests-" + Guid.NewGuid().ToString("N"), "settings.json");
}
