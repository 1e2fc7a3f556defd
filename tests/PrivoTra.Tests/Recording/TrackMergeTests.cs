using PrivoTra.Core.Data;
using Xunit;

namespace PrivoTra.Tests.Recording;

/// <summary>
/// Tests in one xUnit collection run one after another, so tests that share the app's data folder
/// and database never overlap.
/// </summary>
[Collection(AppDataCollection.Name)]
public sealed class TrackMergeTests : IDisposable
{
    private static readonly DateTime Start = new(2026, 8, 12, 14, 0, 0, DateTimeKind.Utc);
    private readonly RecordingTestHost _host = new();
    private readonly RecordingService _service;

    public TrackMergeTests()
    {
        _service = _host.CreateService(); // creates the library; merges go through its TrackMergeService, as the program's do
    }

    public void Dispose()
    {
        _service.Dispose();
        _host.Dispose();
    }

    [Fact]
    public async Task Fragments_of_one_song_become_the_first_track_with_the_whole_audio()
    {
        var first = await AddFragmentAsync("Song part", 3, Start);
        var second = await AddFragmentAsync("Track 02", 2, Start.AddSeconds(5));

        // The ids are passed newest first; the merge still keeps the earlier-recorded fragment, so
        // the order of the ids does not decide which track survives.
        int? merged = await _service.TrackMergeService.MergeTracksAsync(new[] { second.Id, first.Id }, CancellationToken.None);

        var kept = Assert.Single(RecordingTestHost.Tracks());
        Assert.Equal((first.Id, first.FilePath, "Song part"), (merged, kept.FilePath, kept.Title));
        // 3 s plus 2 s gives about 5 s; the range allows for the length shifting slightly when the
        // joined audio is encoded again.
        Assert.InRange(kept.DurationSeconds, 4.8, 5.3);
        Assert.False(File.Exists(second.FilePath));
        using var tags = TagLib.File.Create(kept.FilePath);
        Assert.Equal("Song part", tags.Tag.Title);
    }

    [Fact]
    public async Task Tracks_recorded_far_apart_are_not_merged()
    {
        var first = await AddFragmentAsync("Song", 2, Start);
        // Five minutes apart is too far for a merge, so the call returns null and leaves both rows
        // and files alone.
        var second = await AddFragmentAsync("Other", 2, Start.AddMinutes(5));

        Assert.Null(await _service.TrackMergeService.MergeTracksAsync(new[] { first.Id, second.Id }, CancellationToken.None));
        Assert.Equal(2, RecordingTestHost.Tracks().Length);
        Assert.True(File.Exists(first.FilePath) && File.Exists(second.FilePath));
    }

    [Fact]
    public async Task With_auto_merge_on_a_piece_of_the_same_song_saved_next_joins_the_previous_track()
    {
        _host.Settings.AutoMergeSplitFragments = true;
        // The second piece starts exactly where the first ends (Start + 3 s) and carries the same
        // title and artist, so it joins the first. The result is named "Artist - Title".
        foreach (var (wav, start, seconds) in new[] { (_host.Wav(3), Start, 3), (_host.Wav(2), Start.AddSeconds(3), 2) })
            await _service.ConvertAndRecognizeAsync(wav, "corr-" + seconds, TimeSpan.FromSeconds(seconds),
                new MediaInfo { Title = "Hello", Artist = "Adele" }, start, start.AddSeconds(seconds),
                new PrivoTra.Core.Models.RecordingProfile(), CancellationToken.None);

        var kept = Assert.Single(RecordingTestHost.Tracks());
        Assert.Equal(Path.Combine(_host.Output, "Adele - Hello.mp3"), kept.FilePath);
        Assert.InRange(kept.DurationSeconds, 4.8, 5.3);
    }

    /// <summary>
    /// Builds a fragment outside the recording pipeline. ffmpeg encodes a WAV of the given length
    /// to MP3, the title is written into the tags and a database row is added with the segment
    /// times.
    /// </summary>
    private async Task<RecordedTrack> AddFragmentAsync(string title, double seconds, DateTime startUtc)
    {
        string mp3 = Path.Combine(_host.Output, title + ".mp3");
        var (exitCode, stderr) = await RecordingService.RunFfmpegAsync(RecordingService.ResolveFfmpegPath(),
            $"-y -nostdin -i \"{_host.Wav(seconds)}\" -c:a libmp3lame -b:a 192k \"{mp3}\"", 60_000, CancellationToken.None);
        // Passing stderr as the message shows ffmpeg's own output when encoding fails.
        Assert.True(exitCode == 0, stderr);
        using (var tags = TagLib.File.Create(mp3))
        {
            tags.Tag.Title = title;
            tags.Save();
        }

        var track = new RecordedTrack
        {
            Title = title, FilePath = mp3, Format = "MP3", DurationSeconds = seconds,
            SegmentStartUtc = startUtc, SegmentEndUtc = startUtc.AddSeconds(seconds)
        };
        await using var db = new MusicDbContext();
        db.Tracks.Add(track);
        await db.SaveChangesAsync();
        return track;
    }
}
