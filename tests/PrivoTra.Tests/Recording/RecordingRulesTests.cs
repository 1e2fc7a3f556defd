using PrivoTra.Core.Data;
using Xunit;

namespace PrivoTra.Tests.Recording;

[Collection(AppDataCollection.Name)]
public sealed class RecordingRulesTests : IDisposable
{
    private readonly RecordingTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void File_name_follows_the_pattern_with_the_segment_start_and_characters_the_file_system_refuses_removed()
    {
        _host.Settings.FilenamePattern = "%Disc%-%Track% %Artist% - %Title% (%Year%) %Time%";
        using var service = _host.CreateService();
        var start = new DateTime(2026, 8, 12, 14, 35, 22, DateTimeKind.Utc);

        string name = service.GenerateFilenameFromMetadata(new RecordedTrack
        {
            Artist = "AC/DC", Title = "Back In Black", Year = "1999", DiscNumber = 2, TrackNumber = 5, RecordingSequence = 7,
            SegmentStartUtc = start, DateAdded = start.AddHours(1)
        });

        Assert.Equal($"2-05 ACDC - Back In Black (1999) {start.ToLocalTime():HHmmss}", name);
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
