using PrivoTra.Core.Data;
using Xunit;

namespace PrivoTra.Tests.Recording;

[Collection(AppDataCollection.Name)]
public sealed class RecordingRulesTests : IDisposable
{
    private readonly RecordingTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Theory]
    [InlineData("-c:a libmp3lame -b:a 320k -ar 96000", "-c:a libmp3lame -b:a 320k -ar 48000")]
    [InlineData("-c:a libopus -b:a 128k", "-c:a libopus -b:a 128k -ar 48000")]
    public void Sample_rate_retry_replaces_or_adds_the_rate(string codecArgs, string retried)
        => Assert.Equal(retried, RecordingService.ReplaceSampleRateArg(codecArgs, 48000));

    [Theory]
    [InlineData("%Artist% - %Title%", "AC/DC", "Back: In Black?", "AC_DC - Back_ In Black_")]
    [InlineData("%Disc%-%Track% %Title% (%Year%)", "Band", "Song", "2-05 Song (1999)")]
    [InlineData("%Artist% - %Title%", "", "Track 3", "Recording07")]
    public void File_name_follows_the_pattern_with_characters_windows_refuses_replaced(
        string pattern, string artist, string title, string fileName)
    {
        _host.Settings.FilenamePattern = pattern;
        using var service = _host.CreateService();

        string name = service.GenerateFilenameFromMetadata(new RecordedTrack
        {
            Artist = artist, Title = title, Year = "1999", DiscNumber = 2, TrackNumber = 5, RecordingSequence = 7
        });

        Assert.Equal(fileName, name);
    }

    [Fact]
    public void Overlong_file_name_is_cut_to_180_characters_with_a_hash_of_the_full_name()
    {
        using var service = _host.CreateService();
        var track = new RecordedTrack { Artist = "Band", Title = new string('x', 300) };

        string name = service.GenerateFilenameFromMetadata(track);
        track.Title += "y";

        Assert.Equal(180, name.Length);
        Assert.NotEqual(name, service.GenerateFilenameFromMetadata(track));
    }
}
