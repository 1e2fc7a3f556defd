using System.Text;
using Newtonsoft.Json.Linq;
using PrivoTra.Core.Interfaces;
using PrivoTra.Core.Services;
using Xunit;

namespace PrivoTra.Tests.Core;

public sealed class SettingsStoreTests : IDisposable
{
    private const string DefaultOutput = "/music/PrivoTra";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "privotra-settings-" + Guid.NewGuid().ToString("N"));

    private string SettingsFile => Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, recursive: true);
    }

    private sealed class Base64Protector : ISettingsProtector
    {
        public string Protect(string plainJson) => Convert.ToBase64String(Encoding.UTF8.GetBytes(plainJson));
        public string Unprotect(string protectedContent) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedContent));
    }

    [Fact]
    public void Store_creates_migrated_defaults_and_round_trips_saved_settings_protected()
    {
        var store = new JsonSettingsStore(_dir, SettingsFile, DefaultOutput, new Base64Protector());

        var first = store.Load();
        Assert.Equal(DefaultOutput, (string?)first["OutputPath"]);
        Assert.True((bool?)first["ProfileMigrated"]);

        first["Bitrate"] = 192;
        store.Save(first);

        Assert.DoesNotContain("Bitrate", File.ReadAllText(SettingsFile));
        var reloaded = new JsonSettingsStore(_dir, SettingsFile, DefaultOutput, new Base64Protector()).Load();
        Assert.Equal(192, (int?)reloaded["Bitrate"]);
    }

    [Fact]
    public void Legacy_plaintext_file_is_read_despite_the_protector_and_rewritten_protected()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(SettingsFile, """{"OutputPath":"/custom","SilenceDurationMs":900}""");

        var root = new JsonSettingsStore(_dir, SettingsFile, DefaultOutput, new Base64Protector()).Load();

        Assert.Equal("/custom", (string?)root["OutputPath"]);
        Assert.Equal(900, (int?)root["TraditionalProfile"]!["SilenceDurationMs"]);
        Assert.Contains("ProfileMigrated", new Base64Protector().Unprotect(File.ReadAllText(SettingsFile)));
    }

    [Fact]
    public void Corrupt_settings_file_is_never_overwritten_on_load()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(SettingsFile, "{ \"OutputPath\": ");

        var root = new JsonSettingsStore(_dir, SettingsFile, DefaultOutput).Load();

        Assert.Empty(root);
        Assert.Equal("{ \"OutputPath\": ", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void Legacy_flat_values_move_into_both_profiles_clamped_and_migration_is_idempotent()
    {
        var first = SettingsMigrator.Migrate(
            """{"OutputPath":"/x","MinSongDurationSeconds":7200,"DiscardShortSeconds":12,"SilenceThreshold":0.00001,"SilenceDurationMs":700}""",
            DefaultOutput);

        var root = JObject.Parse(first.Json);
        Assert.True(first.Changed);
        foreach (var profile in new[] { "TraditionalProfile", "SmtcProfile" })
        {
            Assert.Equal(3600, (int)root[profile]!["MinSongDurationSeconds"]!);
            Assert.Equal(12, (int)root[profile]!["DiscardShortSeconds"]!);
            Assert.Equal(0.0001, (double)root[profile]!["SilenceThreshold"]!);
            Assert.Equal(700, (int)root[profile]!["SilenceDurationMs"]!);
        }
        Assert.False(SettingsMigrator.Migrate(first.Json, DefaultOutput).Changed);
    }

    [Fact]
    public void Migrated_settings_get_a_missing_profile_restored_and_out_of_range_values_clamped()
    {
        var result = SettingsMigrator.Migrate(
            """{"OutputPath":"/x","ProfileMigrated":true,"TraditionalProfile":{"SilenceDurationMs":0,"SilenceThreshold":5.0,"DiscardShortSeconds":-3}}""",
            DefaultOutput);

        var root = JObject.Parse(result.Json);
        Assert.True(result.Changed);
        Assert.Equal(1, (int)root["TraditionalProfile"]!["SilenceDurationMs"]!);
        Assert.Equal(1.0, (double)root["TraditionalProfile"]!["SilenceThreshold"]!);
        Assert.Equal(0, (int)root["TraditionalProfile"]!["DiscardShortSeconds"]!);
        Assert.Equal(15000, (int)root["SmtcProfile"]!["SilenceDurationMs"]!);
    }

    [Theory]
    [InlineData("", DefaultOutput)]
    [InlineData("C:\\Users\\Me\\Documents\\cinch recordings\\", DefaultOutput)]
    [InlineData("C:\\Users\\Me\\Music\\Mine", "C:\\Users\\Me\\Music\\Mine")]
    public void Output_path_is_reset_only_when_empty_or_the_old_default(string current, string expected)
    {
        var json = new JObject { ["OutputPath"] = current, ["ProfileMigrated"] = true }.ToString();

        var result = SettingsMigrator.Migrate(json, DefaultOutput, "C:\\Users\\Me\\Documents\\Cinch Recordings");

        Assert.Equal(expected, (string?)JObject.Parse(result.Json)["OutputPath"]);
    }

    [Fact]
    public void Atomic_write_replaces_the_file_and_leaves_no_temporary_file()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(SettingsFile, "old");

        AtomicTextFile.Write(SettingsFile, "新的 content");

        Assert.Equal("新的 content", File.ReadAllText(SettingsFile));
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void Failed_atomic_write_removes_its_temporary_file()
    {
        var target = Path.Combine(_dir, "occupied");
        Directory.CreateDirectory(target);

        Assert.ThrowsAny<IOException>(() => AtomicTextFile.Write(target, "x"));

        Assert.Empty(Directory.GetFiles(_dir));
    }
}
