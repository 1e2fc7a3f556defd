using System.Reflection;
using PrivoTra.Core.Data;
using Xunit;

namespace PrivoTra.Tests.Recording;

[Collection(AppDataCollection.Name)]
public sealed class RecordingSaveTests : IDisposable
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly DateTime Start = new(2026, 8, 12, 14, 35, 22, DateTimeKind.Utc);
    private readonly RecordingTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Closed_segment_with_smtc_identity_becomes_a_tagged_file_in_its_folder_and_a_library_row()
    {
        _host.Settings.OrganizeByDate = true;
        _host.Settings.OrganizeByArtistAlbum = true;
        _host.Settings.FilenamePattern = "%Track% %Artist% - %Title%";
        using var service = _host.CreateService();
        int persistedId = 0;
        service.TrackPersisted += (_, e) => persistedId = e.TrackId;
        string wav = _host.Wav(3);

        await service.ConvertAndRecognizeAsync(wav, "corr-1", TimeSpan.FromSeconds(3),
            new MediaInfo { Title = "Hello", Artist = "Adele", Album = "25", TrackNumber = 1 },
            Start, Start.AddSeconds(3), new PrivoTra.Core.Models.RecordingProfile(), CancellationToken.None);

        var track = Assert.Single(RecordingTestHost.Tracks());
        string expected = Path.Combine(_host.Output, Start.ToLocalTime().ToString("yyyyMMdd"), "Adele", "25", "01 Adele - Hello.mp3");
        Assert.Equal(expected, track.FilePath);
        Assert.Equal(("Identified", 1, "corr-1", persistedId), (track.RecognitionStatus, track.RecordingSequence, track.CorrelationId, track.Id));
        using var tags = TagLib.File.Create(expected);
        Assert.Equal(("Hello", "Adele", "25", 1u), (tags.Tag.Title, tags.Tag.FirstPerformer, tags.Tag.Album, tags.Tag.Track));
        Assert.False(File.Exists(wav));
    }

    [Fact]
    public async Task Segment_without_identity_is_saved_under_the_unidentified_pattern()
    {
        using var service = _host.CreateService();

        await service.ConvertAndRecognizeAsync(_host.Wav(2), "corr-2", TimeSpan.FromSeconds(2), null,
            Start, Start.AddSeconds(2), new PrivoTra.Core.Models.RecordingProfile(), CancellationToken.None);

        var track = Assert.Single(RecordingTestHost.Tracks());
        Assert.Equal(Path.Combine(_host.Output, "Recording01.mp3"), track.FilePath);
        Assert.Equal(("Track 01", "Unknown Artist", "Unidentified"), (track.Title, track.Artist, track.RecognitionStatus));
    }

    [Fact]
    public async Task Normalized_recording_whose_sample_rate_the_encoder_refuses_is_converted_at_48_kHz()
    {
        _host.Settings.EnableLoudnessNormalization = true;
        using var service = _host.CreateService();

        await service.ConvertAndRecognizeAsync(_host.Wav(2, sampleRate: 96000), "corr-3", TimeSpan.FromSeconds(2), null,
            Start, Start.AddSeconds(2), new PrivoTra.Core.Models.RecordingProfile(), CancellationToken.None);

        using var saved = TagLib.File.Create(Assert.Single(RecordingTestHost.Tracks()).FilePath);
        Assert.Equal(48000, saved.Properties.AudioSampleRate);
    }

    [Fact]
    public async Task Failed_conversion_keeps_the_wav_reports_the_failure_and_adds_no_row()
    {
        using var service = _host.CreateService();
        SaveFailedEventArgs? failure = null;
        service.SaveFailed += (_, e) => failure = e;
        string wav = Path.Combine(_host.Root, "broken.wav");
        File.WriteAllBytes(wav, new byte[4096]);

        await service.ConvertAndRecognizeAsync(wav, "corr-4", TimeSpan.FromSeconds(2), null,
            Start, Start.AddSeconds(2), new PrivoTra.Core.Models.RecordingProfile(), CancellationToken.None);

        Assert.Equal(("IOException", wav), (failure?.ErrorType, failure?.TempFilePath));
        Assert.True(File.Exists(wav));
        Assert.Empty(RecordingTestHost.Tracks());
    }

    [Fact]
    public async Task A_blip_discarded_after_a_saved_song_does_not_give_its_number_to_the_next_song()
    {
        using var service = _host.CreateService();
        await SaveAsync(service, _host.Wav(2), "corr-a");
        string blip = Path.Combine(_host.Root, "blip.wav");
        Call(service, "RegisterCorrelationForWavPath", blip, "corr-blip");
        Call(service, "ReserveNextRecordingSequenceForSegment", "corr-blip");
        Call(service, "ReleaseReservedRecordingSequenceForDiscard", blip);

        await SaveAsync(service, _host.Wav(2), "corr-b");

        Assert.Equal(new int?[] { 1, 2 }, RecordingTestHost.Tracks().OrderBy(t => t.Id).Select(t => t.RecordingSequence));
        Assert.True(File.Exists(Path.Combine(_host.Output, "Recording02.mp3")));
    }

    [Fact]
    public async Task A_recognized_song_is_looked_up_under_its_artist_before_the_featured_artist_joins_it()
    {
        _host.Settings.DisableAutomaticSongRecognition = false;
        _host.Settings.ApiRateLimitSeconds = 0;
        const string title = "This Is What You Came For (feat. Rihanna)";
        using var catalog = new CatalogReplies("Calvin Harris", title, "This Is What You Came For - Single", "2016-04-29T07:00:00Z", 1);
        using var service = _host.CreateService();
        string wav = _host.Wav(2);
        var early = (Dictionary<string, (AcrRecognitionResult, string)>)typeof(RecordingService)
            .GetField("_earlyRecognitionByWavPath", Members)!.GetValue(service)!;
        early[wav] = (new AcrRecognitionResult { Success = true, Title = title, Artist = "Calvin Harris", Album = "", Source = "Shazam" }, "");

        await SaveAsync(service, wav, "corr-5");

        var track = Assert.Single(RecordingTestHost.Tracks());
        Assert.Equal(("Calvin Harris, Rihanna", 1, "2016"), (track.Artist, track.TrackNumber, track.Year));
        // The cover look-up that follows the save ends by queueing the missing disc number for the retry worker:
        // wait for it, then end that worker as Dispose would (Dispose stops at WindowsBase here).
        for (int attempt = 0; attempt < 200 && !await RetryQueuedAsync(track.Id); attempt++)
            await Task.Delay(100);
        ((CancellationTokenSource)typeof(RecordingService).GetField("_cancellationTokenSource", Members)!.GetValue(service)!).Cancel();
        await Task.WhenAll((Task[])typeof(RecordingService).GetMethod("SnapshotBackgroundTasks", Members)!.Invoke(service, null)!);
    }

    [Fact]
    public async Task A_catalogue_hit_for_a_title_with_a_video_suffix_fills_the_missing_fields()
    {
        _host.Settings.ApiRateLimitSeconds = 0;
        using var catalog = new CatalogReplies("Queen", "Bohemian Rhapsody", "A Night at the Opera", "1975-10-31T08:00:00Z", 11);
        using var service = _host.CreateService();
        var song = new AcrRecognitionResult { Success = true, Title = "Bohemian Rhapsody (Official Video)", Artist = "Queen", Album = "", Source = "SMTC" };

        // The early SMTC enrichment: player cover present, so no download, and the catalogue identity is verified.
        await (Task)typeof(RecordingService).GetMethod("EnrichAndDownloadCoverAsync", Members)!
            .Invoke(service, new object[] { song, true, false, false, true, true })!;

        Assert.Equal(("1975", 11, "A Night at the Opera"), (song.Year, song.TrackNumber, song.Album));
    }

    private static Task SaveAsync(RecordingService service, string wav, string correlationId)
        => service.ConvertAndRecognizeAsync(wav, correlationId, TimeSpan.FromSeconds(2), null,
            Start, Start.AddSeconds(2), new PrivoTra.Core.Models.RecordingProfile(), CancellationToken.None);

    private static async Task<bool> RetryQueuedAsync(int trackId)
    {
        await using var db = new MusicDbContext();
        return db.MetadataEnrichmentTasks.Any(task => task.TrackId == trackId);
    }

    private static void Call(RecordingService service, string method, params object[] args)
        => typeof(RecordingService).GetMethod(method, Members)!.Invoke(service, args);
}
