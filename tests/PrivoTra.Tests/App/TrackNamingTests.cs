/*
 * Tests track naming: when the unidentified file-name pattern applies, which titles parse as
 * "Track N", when the library shows the file name in place of a placeholder title, and when a file
 * counts as confirmed missing.
 */
using PrivoTra.Core.Data;
using PrivoTra.Services;
using Xunit;

namespace PrivoTra.Tests.App;

public class TrackNamingTests
{
    /// <summary>
    /// Placeholders match after trimming and ignoring case, including a localized unknown title;
    /// titles that merely start with "Unknown" do not.
    /// </summary>
    [Theory]
    [InlineData(null, "Song", null, true)]
    [InlineData(" unknown artist ", "Song", null, true)]
    [InlineData("Band", "  ", null, true)]
    [InlineData("Band", "UNKNOWN TITLE", null, true)]
    [InlineData("Band", "Titre inconnu ", " titre inconnu", true)]
    [InlineData("Unknown Band", "Unknown Song", null, false)]
    public void Unidentified_pattern_is_used_when_artist_or_title_is_a_placeholder(
        string? artist, string? title, string? localizedUnknownTitle, bool unidentified)
        => Assert.Equal(unidentified, FilenamePatternRules.ShouldUseUnidentifiedPattern(artist, title, localizedUnknownTitle));

    /// <summary>
    /// The title must begin with "Track", then optional spaces, then digits that end the title or
    /// are followed by a space. A number too large for int gives null.
    /// </summary>
    [Theory]
    [InlineData("Track 07", 7)]
    [InlineData(" track12 ", 12)]
    [InlineData("Track 3 Part 2", 3)]
    [InlineData("Track", null)]
    [InlineData("Track 3b", null)]
    [InlineData("My Track 3", null)]
    [InlineData("Track 99999999999", null)]
    [InlineData(null, null)]
    public void Generated_track_title_yields_its_number(string? title, int? number)
        => Assert.Equal(number, GeneratedTrackTitle.TryParseNumber(title));

    /// <summary>
    /// The file name replaces the title only for a finished Unidentified track with a path whose
    /// artist is a placeholder and whose title is a placeholder or a "Track N" matching its number.
    /// A known artist, a mismatched number, another status, an active recording or an empty path
    /// keeps the title.
    /// </summary>
    [Theory]
    [InlineData("Unknown Artist", "Unknown Title", null, "Unidentified", false, "/music/Recording07.wav", "Recording07")]
    [InlineData("", "Track 3", 3, "Unidentified", false, "/music/Recording07.wav", "Recording07")]
    [InlineData("unknown", "Track 3", 4, "Unidentified", false, "/music/Recording07.wav", "Track 3")]
    [InlineData("Band", "Unknown", null, "Unidentified", false, "/music/Recording07.wav", "Unknown")]
    [InlineData("Unknown", "Unknown", null, "Pending recognition", false, "/music/Recording07.wav", "Unknown")]
    [InlineData("Unknown", "Unknown", null, "Imported", false, "/music/Recording07.wav", "Unknown")]
    [InlineData("Unknown", "Unknown", null, "Unidentified", true, "/music/Recording07.wav", "Unknown")]
    [InlineData("Unknown", "Unknown", null, "Unidentified", false, "", "Unknown")]
    public void Library_shows_the_file_name_instead_of_a_placeholder_title(
        string artist, string title, int? trackNumber, string status, bool isRecording, string filePath, string shown)
    {
        var track = new RecordedTrack
        {
            Artist = artist, Title = title, TrackNumber = trackNumber, RecognitionStatus = status,
            IsRecording = isRecording, FilePath = filePath
        };

        Assert.Equal(shown, LibraryTrackTitle.GetDisplayTitle(track));
    }

    [Fact]
    public void File_is_confirmed_missing_only_when_its_folder_lists_no_such_entry()
    {
        var dir = Directory.CreateTempSubdirectory("privotra-lib-").FullName;
        try
        {
            var file = Path.Combine(dir, "song.mp3");
            File.WriteAllText(file, "");
            Assert.False(LibraryFileAvailability.IsConfirmedMissing(file));

            File.Delete(file);
            Assert.True(LibraryFileAvailability.IsConfirmedMissing(file));

            // A missing parent folder, a relative path or a blank path cannot confirm absence, so
            // none of them counts as missing.
            Assert.False(LibraryFileAvailability.IsConfirmedMissing(Path.Combine(dir, "gone", "song.mp3")));
            Assert.False(LibraryFileAvailability.IsConfirmedMissing("relative/song.mp3"));
            Assert.False(LibraryFileAvailability.IsConfirmedMissing(" "));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
