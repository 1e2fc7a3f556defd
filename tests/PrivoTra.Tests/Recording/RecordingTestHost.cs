using System.Reflection;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using PrivoTra.Core.Data;

namespace PrivoTra.Tests.Recording;

/// <summary>
/// A RecordingService without a device: its own app-data folder (library database) and output folder,
/// with Debian's ffmpeg standing in for the ffmpeg that ships beside the program.
/// </summary>
internal sealed class RecordingTestHost : IDisposable
{
    private static readonly FieldInfo MigrationDone =
        typeof(MusicDbContext).GetField("_migrationDone", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly FieldInfo LibraryRefreshTimer =
        typeof(RecordingService).GetField("_libraryRefreshDebounceTimer", BindingFlags.NonPublic | BindingFlags.Instance)!;

    private readonly string? _previousXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "privotra-rec-" + Guid.NewGuid().ToString("N"));
    public string Output => Path.Combine(Root, "Music");
    public AppSettings Settings { get; }

    public RecordingTestHost()
    {
        Directory.CreateDirectory(Output);
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        MigrationDone.SetValue(null, false);
        EnsureFfmpeg();
        Settings = new AppSettings { OutputPath = Output, OutputFormat = "MP3", DisableAutomaticSongRecognition = true };
    }

    /// <summary>The library refresh goes through WPF's dispatcher, which Linux lacks: a timer that does nothing stands in.</summary>
    public RecordingService CreateService()
    {
        var service = new RecordingService(Settings, null!);
        LibraryRefreshTimer.SetValue(service, new Timer(_ => { }));
        return service;
    }

    /// <summary>A capture-format WAV (float, stereo) of a tone, in the temp folder the recorder uses.</summary>
    public string Wav(double seconds, int sampleRate = 48000)
    {
        string path = Path.Combine(Root, $"recording_{Guid.NewGuid():N}.wav");
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2));
        for (int i = 0; i < (int)(seconds * sampleRate); i++)
        {
            float sample = 0.3f * MathF.Sin(2 * MathF.PI * 440 * i / sampleRate);
            writer.WriteSample(sample);
            writer.WriteSample(sample);
        }
        return path;
    }

    public static RecordedTrack[] Tracks()
    {
        using var db = new MusicDbContext();
        return db.Tracks.ToArray();
    }

    private static void EnsureFfmpeg()
    {
        string tool = Path.Combine(AppContext.BaseDirectory, Environment.Is64BitOperatingSystem ? "ffmpeg-x64.exe" : "ffmpeg-x86.exe");
        if (!File.Exists(tool))
        {
            try { File.CreateSymbolicLink(tool, "/usr/bin/ffmpeg"); }
            catch (IOException) when (File.Exists(tool)) { }
        }
    }

    public void Dispose()
    {
        MigrationDone.SetValue(null, false);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousXdg);
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
