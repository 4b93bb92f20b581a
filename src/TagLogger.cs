/*
 * Appends one CSV line per distinct tag reading to a daily log file in the configured directory,
 * when tag logging is turned on. A per-tag signature of format, item code and security status
 * skips repeat lines until one of those values changes. A shared lock serializes file writes, and
 * write failures are silently ignored.
 */
using System.IO;
using System.Text;

namespace TagWatch;

internal static class TagLogger
{
    private static readonly object Sync = new();

    internal static void Log(Tag tag)
    {
        var settings = AppSettings.Current;
        if (!settings.LogTags || settings.LogDirectory.Length == 0) return;

        string signature = string.Join("\u0001", tag.FormatLabel, tag.ItemCode, tag.AfiStatus);
        if (signature == tag.LastLoggedSignature) return;
        // The signature is stored before the write, so a reading whose write failed is not
        // retried.
        tag.LastLoggedSignature = signature;

        try
        {
            var now = DateTime.Now;
            string file = Path.Combine(settings.LogDirectory, $"Torvera TagWatch Log - {now:yyyy-MM-dd}.csv");
            lock (Sync)
            {
                // Checked inside the lock so that only one thread can see a new file and write the
                // header.
                bool newFile = !File.Exists(file);
                using var writer = new StreamWriter(file, append: true, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                if (newFile) writer.WriteLine("Time,Tag,Format,Item Code,Security");
                writer.WriteLine(string.Join(",",
                    CsvField(now.ToString("yyyy-MM-dd HH:mm:ss")),
                    CsvField(tag.Snr), CsvField(tag.FormatLabel), CsvField(tag.ItemCode), CsvField(tag.AfiStatus)));
            }
        }
        catch
        {
            // Logging is best-effort (locked file, network drive, bad path).
        }
    }

    /// <summary>
    /// A field with a comma, quote or newline is wrapped in quotes and its inner quotes are
    /// doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string CsvField(string value)
        => value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
