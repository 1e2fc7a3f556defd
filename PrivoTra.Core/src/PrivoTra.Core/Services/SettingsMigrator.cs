/*
 * Upgrades a settings JSON string and reports whether it changed, so the caller can write it back.
 * It sets OutputPath when it is blank or equal to an older default. Once, it turns legacy
 * top-level recording values into TraditionalProfile and SmtcProfile. It then recreates either
 * profile if it is missing or not an object, and clamps four fields in each. Blank input starts as
 * an empty object, while text that fails to parse is returned unchanged with Changed false.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrivoTra.Core.Services;

public static class SettingsMigrator
{
    public readonly record struct SettingsMigrationResult(
        string Json, bool Changed);

    public static SettingsMigrationResult Migrate(
        string json, string defaultOutputPath, string? oldDefaultOutputPath = null)
    {
        JObject root;
        bool changed = false;
        // Blank input is marked changed so the filled-in defaults get written.
        if (string.IsNullOrWhiteSpace(json))
        {
            root = new JObject();
            changed = true;
        }
        else
        {
            try { root = JObject.Parse(json); }
            catch { return new SettingsMigrationResult(json, false); }
        }

        string currentPath = root.Value<string>("OutputPath") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            root["OutputPath"] = defaultOutputPath;
            changed = true;
        }
        else if (!string.IsNullOrWhiteSpace(oldDefaultOutputPath)
            && string.Equals(NormalizePath(currentPath),
                NormalizePath(oldDefaultOutputPath), StringComparison.OrdinalIgnoreCase))
        {
            // Reached when the stored path equals the old default after trimming, dropping
            // trailing slashes and ignoring case; for example, D:\Rec\ matches d:\rec.
            root["OutputPath"] = defaultOutputPath;
            changed = true;
        }

        // Runs until ProfileMigrated is true and overwrites any existing profiles with the legacy
        // values or their defaults. Both profiles get the same four values, so with no legacy
        // SilenceDurationMs the SMTC profile gets 500 rather than 15000. The legacy keys stay in
        // the root.
        if (root.Value<bool?>("ProfileMigrated") != true)
        {
            int minSongLegacy = ReadLegacyInt(
                root, "MinSongDurationSeconds", 5);
            int discardShortLegacy = ReadLegacyInt(
                root, "DiscardShortSeconds", 5);
            double thresholdLegacy = ReadLegacyDouble(
                root, "SilenceThreshold", 0.001);
            int silenceMsLegacy = ReadLegacyInt(
                root, "SilenceDurationMs", 500);
            root["TraditionalProfile"] = CreateTraditionalProfile(
                minSongLegacy, discardShortLegacy,
                thresholdLegacy, silenceMsLegacy);
            root["SmtcProfile"] = CreateSmtcProfile(
                minSongLegacy, discardShortLegacy,
                thresholdLegacy, silenceMsLegacy);
            root["ProfileMigrated"] = true;
            changed = true;
        }

        // A profile that is missing or not an object, such as null or a string, is replaced by
        // defaults.
        var trad = GetOrCreateProfile(
            root, "TraditionalProfile",
            CreateTraditionalProfile(), ref changed);
        var smtc = GetOrCreateProfile(
            root, "SmtcProfile",
            CreateSmtcProfile(), ref changed);

        // Only these four fields are clamped; padding and gain are left untouched here.
        ValidateAndCorrectProfile(trad, ref changed);
        ValidateAndCorrectProfile(smtc, ref changed);

        return new SettingsMigrationResult(
            root.ToString(Formatting.Indented), changed);
    }

    private static int ReadLegacyInt(JObject root,
        string key, int fallback)
    {
        var token = root[key];
        if (token is null)
        {
            return fallback;
        }
        try
        {
            // Non-integer tokens go through double and Convert.ToInt32, which rounds half to even,
            // so 2.5 gives 2 and 3.5 gives 4. Unreadable or out-of-range values use the fallback.
            return token.Type == JTokenType.Integer
                ? token.Value<int>()
                : Convert.ToInt32(token.Value<double>());
        }
        catch
        {
            return fallback;
        }
    }

    private static double ReadLegacyDouble(JObject root,
        string key, double fallback)
    {
        var token = root[key];
        if (token is null)
        {
            return fallback;
        }
        try
        {
            return token.Value<double>();
        }
        catch
        {
            return fallback;
        }
    }

    private static JObject GetOrCreateProfile(
        JObject root, string key,
        JObject defaultValue, ref bool changed)
    {
        var existing = root[key] as JObject;
        if (existing is not null)
        {
            return existing;
        }
        root[key] = defaultValue;
        changed = true;
        return (JObject)root[key]!;
    }

    private static void ValidateAndCorrectProfile(
        JObject profile, ref bool changed)
    {
        changed |= ClampInt(profile, "MinSongDurationSeconds", 0, 3600);
        changed |= ClampInt(profile, "DiscardShortSeconds", 0, 300);
        changed |= ClampDouble(profile, "SilenceThreshold", 0.0001, 1.0);
        changed |= ClampInt(profile, "SilenceDurationMs", 1, 60000);
    }

    private static bool ClampInt(
        JObject obj, string key, int min, int max)
    {
        var token = obj[key];
        // Missing or unreadable fields are left as they are and do not count as a change.
        if (token is null) return false;
        int value;
        try
        {
            value = token.Type == JTokenType.Integer
                ? token.Value<int>()
                : Convert.ToInt32(token.Value<double>());
        }
        catch
        {
            return false;
        }
        int clamped = Math.Max(min, Math.Min(max, value));
        // Only out-of-range values are rewritten; an in-range 2.4 converts to 2, matches, and
        // stays 2.4 in the JSON.
        if (clamped == value) return false;
        obj[key] = clamped;
        return true;
    }

    private static bool ClampDouble(
        JObject obj, string key, double min, double max)
    {
        var token = obj[key];
        if (token is null) return false;
        double value;
        try { value = token.Value<double>(); }
        catch { return false; }
        double clamped = Math.Max(min, Math.Min(max, value));
        // Differences below 1e-12 count as unchanged.
        if (Math.Abs(clamped - value) < 1e-12) return false;
        obj[key] = clamped;
        return true;
    }

    /// <summary>
    /// These defaults match RecordingProfile.CreateTraditionalDefault; the SMTC version differs
    /// only in its 15000 ms silence duration.
    /// </summary>
    private static JObject CreateTraditionalProfile(
        int minSongDurationSeconds = 5,
        int discardShortSeconds = 5,
        double silenceThreshold = 0.001,
        int silenceDurationMs = 500) =>
        new()
        {
            ["MinSongDurationSeconds"] = minSongDurationSeconds,
            ["DiscardShortSeconds"] = discardShortSeconds,
            ["SilenceThreshold"] = silenceThreshold,
            ["SilenceDurationMs"] = silenceDurationMs
        };

    private static JObject CreateSmtcProfile(
        int minSongDurationSeconds = 5,
        int discardShortSeconds = 5,
        double silenceThreshold = 0.001,
        int silenceDurationMs = 15000) =>
        new()
        {
            ["MinSongDurationSeconds"] = minSongDurationSeconds,
            ["DiscardShortSeconds"] = discardShortSeconds,
            ["SilenceThreshold"] = silenceThreshold,
            ["SilenceDurationMs"] = silenceDurationMs
        };

    /// <summary>
    /// Used only for comparison, so the stored path keeps its original form; for example, C:\
    /// becomes C:.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return path.Trim().TrimEnd('\\', '/');
        }
        catch
        {
            return path;
        }
    }
}
