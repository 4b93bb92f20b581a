/*
 * Checks that Tag.AfiStatus shows a pending AFI change and raises its change notification. The
 * logging tests check that TagLogger adds rows to one dated CSV per day only when logging is on
 * and the reading has changed. A theory checks that CsvField quotes values when needed. The
 * logging tests change AppSettings.Current, which every test shares, and set it back afterwards.
 */
namespace TagWatch.Tests;

/// <summary>
/// The row that the grid shows, the tag log and the export's CSV fields.
/// </summary>
public class TagRowTests
{
    [Fact]
    public void SecurityShowsThePendingAfi()
    {
        var tag = new Tag { Afi = LibraryAfi.DefaultDesensitized };
        var changed = new List<string?>();
        tag.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Setting PendingAfi alone must also raise a notification for the derived AfiStatus.
        tag.PendingAfi = LibraryAfi.DefaultSensitized;

        // A pending change shows as the current state, an arrow, then the pending state.
        Assert.Equal("Desensitized → Sensitized", tag.AfiStatus);
        Assert.Contains(nameof(Tag.AfiStatus), changed);
        tag.Afi = LibraryAfi.DefaultSensitized;
        tag.PendingAfi = null;
        Assert.Equal("Sensitized", tag.AfiStatus);
    }

    [Fact]
    public void LogAddsEachChangedReadingToTheDailyFile()
    {
        var settings = AppSettings.Current;
        string folder = Directory.CreateTempSubdirectory().FullName;
        (settings.LogTags, settings.LogDirectory) = (true, folder);
        try
        {
            var tag = new Tag { Snr = "E004", ItemCode = "A,1", FormatLabel = "NISO" };
            TagLogger.Log(tag);
            // Logging the same reading again adds no line. The changed item code adds one, giving
            // a header and two rows.
            TagLogger.Log(tag);
            tag.ItemCode = "B";
            TagLogger.Log(tag);

            string file = Assert.Single(Directory.GetFiles(folder));
            // The file is named after today's date, one per day.
            Assert.EndsWith($"{DateTime.Now:yyyy-MM-dd}.csv", file);
            var lines = File.ReadAllLines(file);
            Assert.Equal("Time,Tag,Format,Item Code,Security", lines[0]);
            Assert.Equal(3, lines.Length);
            // The comma in "A,1" forces quotes. A tag with no AFI leaves the Security column
            // empty.
            Assert.EndsWith(",E004,NISO,\"A,1\",", lines[1]);
        }
        finally
        {
            (settings.LogTags, settings.LogDirectory) = (false, "");
        }
    }

    [Fact]
    public void LogIsOffUntilSwitchedOn()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        AppSettings.Current.LogDirectory = folder;
        // LogTags is still off, so nothing is written even with a directory set.
        TagLogger.Log(new Tag { ItemCode = "X" });
        AppSettings.Current.LogDirectory = "";

        Assert.Empty(Directory.GetFiles(folder));
    }

    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("a,b", "\"a,b\"")]
    [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
    [InlineData("two\nlines", "\"two\nlines\"")]
    public void CsvFieldsAreQuotedWhenNeeded(string value, string field) =>
        Assert.Equal(field, TagLogger.CsvField(value));
}
