/*
 * Checks that SettingsMigrator moves legacy flat keys into both recording profiles, restores a
 * missing profile, clamps values and resets only an empty or old-default output path. Migrate
 * returns the new JSON and a Changed flag. AtomicTextFile is checked for removing its temporary
 * file when a write fails.
 */
using Newtonsoft.Json.Linq;
using PrivoTra.Core.Services;
using Xunit;

namespace PrivoTra.Tests.Core;

public sealed class SettingsStoreTests : IDisposable
{
    private const string DefaultOutput = "/music/PrivoTra";
    /// <summary>
    /// This folder is created only by the atomic-write test, so Dispose checks that it exists
    /// before deleting it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "privotra-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Legacy_flat_values_move_into_both_profiles_clamped_and_migration_is_idempotent()
    {
        // 7200 is clamped to 3600 and 0.00001 is raised to 0.0001 in both TraditionalProfile and
        // SmtcProfile.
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
        // Running the migration again on its own output reports no change.
        Assert.False(SettingsMigrator.Migrate(first.Json, DefaultOutput).Changed);
    }

    [Fact]
    public void Migrated_settings_get_a_missing_profile_restored_and_out_of_range_values_clamped()
    {
        // With ProfileMigrated set, flat keys are not read again. Values inside the profile are
        // clamped: 0 becomes 1, 5.0 becomes 1.0 and -3 becomes 0. The missing SmtcProfile is
        // recreated with a 15000 ms silence duration.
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

    /// <summary>
    /// The old default matches despite different letter case and a trailing backslash. A path the
    /// user chose is kept.
    /// </summary>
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
    public void Failed_atomic_write_removes_its_temporary_file()
    {
        // A folder already sits at the target path, so the write has to fail.
        var target = Path.Combine(_dir, "occupied");
        Directory.CreateDirectory(target);

        Assert.ThrowsAny<IOException>(() => AtomicTextFile.Write(target, "x"));

        // No temporary file may be left behind in the folder after the failure.
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
