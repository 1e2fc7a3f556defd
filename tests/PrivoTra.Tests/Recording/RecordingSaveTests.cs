using PrivoTra.Core.Data;
using Xunit;

namespace PrivoTra.Tests.Recording;

[Collection(AppDataCollection.Name)]
public sealed class RecordingSaveTests : IDisposable
{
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
}
