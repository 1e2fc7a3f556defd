using System.Text;
using PrivoTra.Core;
using PrivoTra.Core.Interfaces;
using Xunit;

namespace PrivoTra.Tests.Settings;

[Collection(AppDataCollection.Name)]
public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps runs from seeing each other's settings.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "privotra-settings-" + Guid.NewGuid().ToString("N"));
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly IEncryptionService _oldEncryption = CorePlatform.EncryptionService;

    public SettingsServiceTests()
    {
        // %AppData% and My Music both resolve under the temporary folder; the log folder is fixed before.
        _ = LogService.LogDirectory;
        Directory.CreateDirectory(Path.Combine(_root, "Music"));
        // The user-dirs.dirs file under XDG_CONFIG_HOME sets the music folder, so the default
        // output path becomes <root>/Music/Cinch Recordings.
        File.WriteAllText(Path.Combine(_root, "user-dirs.dirs"), $"XDG_MUSIC_DIR=\"{_root}/Music\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
        // The reversible encryption is restored in Dispose, because CorePlatform holds it for the
        // whole process.
        CorePlatform.EncryptionService = new MarkedBase64Encryption();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        CorePlatform.EncryptionService = _oldEncryption;
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// New-style folder name; the legacy folder "PrivoTra Ultimate" with a space is handled in the
    /// migration test.
    /// </summary>
    private string SettingsFile => Path.Combine(_root, "PrivoTraUltimate", "settings.json");

    [Fact]
    public void First_start_saves_defaults_encrypted_and_a_reload_returns_what_was_saved()
    {
        // forceReload skips any cached instance and reads the file again.
        var settings = new SettingsService().LoadSettings(forceReload: true);
        Assert.Equal(Path.Combine(_root, "Music", "Cinch Recordings"), settings.OutputPath);
        Assert.True(ConfigurationEncryption.IsEncrypted(File.ReadAllText(SettingsFile)));

        settings.Bitrate = 192;
        settings.UnidentifiedFilenamePattern = "Take%RecordingNumber%";
        settings.SmtcProfile.SilenceDurationMs = 9000;
        settings.IsActivated = true;
        settings.LicenseEmail = "user@example.com";
        settings.LicenseKey = "KEY-1";
        settings.ActivationFingerprint = "fp";
        settings.TotalRecordedCount = 9;
        settings.PendingTrialConsumptions = 9;
        Assert.True(new SettingsService().TrySaveSettings(settings, out _));

        var onDisk = File.ReadAllText(SettingsFile);
        // The file is encrypted as a whole, so no plain setting value appears on disk.
        Assert.DoesNotContain("Take%RecordingNumber%", onDisk);
        var stored = Newtonsoft.Json.Linq.JObject.Parse(ConfigurationEncryption.Decrypt(onDisk));
        // Licence, activation and counter fields are kept out of the decrypted JSON, yet the
        // reload below still returns them.
        foreach (var plain in new[] { "IsActivated", "LicenseEmail", "LicenseKey", "ActivationFingerprint", "TotalRecordedCount", "PendingTrialConsumptions" })
            Assert.Null(stored[plain]);
        Assert.DoesNotContain("KEY-1", stored.ToString());
        var reloaded = new SettingsService().LoadSettings(forceReload: true);
        Assert.Equal(192, reloaded.Bitrate);
        Assert.Equal("Take%RecordingNumber%", reloaded.UnidentifiedFilenamePattern);
        Assert.Equal(9000, reloaded.SmtcProfile.SilenceDurationMs);
        Assert.Equal((true, "user@example.com", "KEY-1", "fp", 9, 9),
            (reloaded.IsActivated, reloaded.LicenseEmail, reloaded.LicenseKey, reloaded.ActivationFingerprint,
             reloaded.TotalRecordedCount, reloaded.PendingTrialConsumptions));
    }

    [Fact]
    public void A_plain_settings_file_in_the_legacy_folder_is_moved_migrated_and_encrypted()
    {
        var legacy = Path.Combine(_root, "PrivoTra Ultimate");
        Directory.CreateDirectory(legacy);
        var output = Path.Combine(_root, "out");
        File.WriteAllText(Path.Combine(legacy, "settings.json"),
            $"{{ \"OutputPath\": \"{output}\", \"Bitrate\": 128, \"SilenceDurationMs\": 800, \"CoverOverride\": 2 }}");

        var settings = new SettingsService().LoadSettings(forceReload: true);

        Assert.Equal(output, settings.OutputPath);
        Assert.Equal(128, settings.Bitrate);
        Assert.Equal(800, settings.TraditionalProfile.SilenceDurationMs);
        Assert.Equal(PrivoTra.Core.Models.CoverGlobalOverride.None, settings.CoverOverride);
        Assert.True(ConfigurationEncryption.IsEncrypted(File.ReadAllText(SettingsFile)));
        // The second load reads the migrated, encrypted file from the new location.
        Assert.Equal(128, new SettingsService().LoadSettings(forceReload: true).Bitrate);
    }

    [Theory]
    [InlineData("{ \"OutputPath\": \"/music\", \"Bitr")]   // plain, cut short
    [InlineData("QUFBQUFBQUFBQUFB")]                        // Base64 that does not decrypt
    public void A_corrupt_file_loads_defaults_and_is_not_overwritten(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, content);
        var service = new SettingsService();

        var settings = service.LoadSettings(forceReload: true);
        settings.Bitrate = 64;

        Assert.Equal(Path.Combine(_root, "Music", "Cinch Recordings"), settings.OutputPath);
        // While the file cannot be read, saving is refused with an error, and the file keeps its
        // exact content.
        Assert.False(service.TrySaveSettings(settings, out var error));
        Assert.NotNull(error);
        Assert.Equal(content, File.ReadAllText(SettingsFile));
    }

    /// <summary>Reversible stand-in for DPAPI (unavailable on Linux); like it, returns "" for what it cannot decrypt.</summary>
    internal sealed class MarkedBase64Encryption : IEncryptionService
    {
        /// <summary>
        /// The mark lets Decrypt tell its own output apart from arbitrary Base64.
        /// </summary>
        private const string Mark = "test-encrypted:";

        public string Encrypt(string plainText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Mark + plainText));

        public string Decrypt(string encryptedText)
        {
            // Convert.FromBase64String throws FormatException for text that is not Base64.
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(encryptedText));
            // For example, Encrypt("x") is the Base64 of "test-encrypted:x". Decrypt drops the
            // 15-character mark and returns "" when the mark is missing.
            return text.StartsWith(Mark, StringComparison.Ordinal) ? text[Mark.Length..] : string.Empty;
        }

        public string EncryptBool(bool value) => Encrypt(value.ToString());
        /// <summary>
        /// bool.Parse and int.Parse throw on the "" returned for undecryptable input.
        /// </summary>
        public bool DecryptBool(string encryptedValue) => bool.Parse(Decrypt(encryptedValue));
        public string EncryptInt(int value) => Encrypt(value.ToString());
        public int DecryptInt(string encryptedValue) => int.Parse(Decrypt(encryptedValue));
    }
}
