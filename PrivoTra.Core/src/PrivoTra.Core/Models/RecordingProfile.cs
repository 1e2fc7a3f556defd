/*
 * Holds recording tuning values and keeps them within fixed ranges. ValidateAndCorrect clamps
 * every field in place, and IsValid tests the same bounds without changing anything. The two
 * factory methods give starting profiles that differ only in SilenceDurationMs. Both factories
 * leave padding and gain at zero, which is inside their ranges.
 */
using System;

namespace PrivoTra.Core.Models;

public class RecordingProfile
{
    public const int PaddingMinMs = 0;
    public const int PaddingMaxMs = 5000;

    public int MinSongDurationSeconds { get; set; }
    public int DiscardShortSeconds { get; set; }
    public double SilenceThreshold { get; set; }
    public int SilenceDurationMs { get; set; }
    public int LeadingPaddingMs { get; set; }
    public int TrailingPaddingMs { get; set; }
    public double RecordingGainDb { get; set; }

    public void ValidateAndCorrect()
    {
        // Clamps each field to its range, so a SilenceThreshold of 0 becomes 0.0001 and a
        // RecordingGainDb of 10 becomes 6.0. These bounds must match IsValid and the four clamps
        // in SettingsMigrator.
        MinSongDurationSeconds = Math.Max(0,
            Math.Min(3600, MinSongDurationSeconds));
        DiscardShortSeconds = Math.Max(0,
            Math.Min(300, DiscardShortSeconds));
        SilenceThreshold = Math.Max(0.0001,
            Math.Min(1.0, SilenceThreshold));
        SilenceDurationMs = Math.Max(1,
            Math.Min(60000, SilenceDurationMs));
        LeadingPaddingMs = Math.Max(PaddingMinMs,
            Math.Min(PaddingMaxMs, LeadingPaddingMs));
        TrailingPaddingMs = Math.Max(PaddingMinMs,
            Math.Min(PaddingMaxMs, TrailingPaddingMs));
        RecordingGainDb = Math.Max(-24.0,
            Math.Min(6.0, RecordingGainDb));
    }

    /// <summary>Corrects only the lead-in/tail-out padding values.</summary>
    public void ValidatePaddingAndCorrect()
    {
        LeadingPaddingMs = Math.Max(PaddingMinMs,
            Math.Min(PaddingMaxMs, LeadingPaddingMs));
        TrailingPaddingMs = Math.Max(PaddingMinMs,
            Math.Min(PaddingMaxMs, TrailingPaddingMs));
    }

    public bool IsValid()
    {
        // Uses the same bounds as ValidateAndCorrect without modifying the profile, so changing a
        // range means editing both methods.
        return MinSongDurationSeconds >= 0
            && MinSongDurationSeconds <= 3600
            && DiscardShortSeconds >= 0
            && DiscardShortSeconds <= 300
            && SilenceThreshold >= 0.0001
            && SilenceThreshold <= 1.0
            && SilenceDurationMs >= 1
            && SilenceDurationMs <= 60000
            && LeadingPaddingMs >= PaddingMinMs
            && LeadingPaddingMs <= PaddingMaxMs
            && TrailingPaddingMs >= PaddingMinMs
            && TrailingPaddingMs <= PaddingMaxMs
            && RecordingGainDb >= -24.0
            && RecordingGainDb <= 6.0;
    }

    public static RecordingProfile CreateTraditionalDefault() =>
        new()
        {
            MinSongDurationSeconds = 5,
            DiscardShortSeconds = 5,
            SilenceThreshold = 0.001,
            SilenceDurationMs = 500
        };

    /// <summary>
    /// Same as the traditional default except for a 15000 ms silence duration;
    /// SettingsMigrator.CreateSmtcProfile holds matching values.
    /// </summary>
    public static RecordingProfile CreateSmtcDefault() =>
        new()
        {
            MinSongDurationSeconds = 5,
            DiscardShortSeconds = 5,
            SilenceThreshold = 0.001,
            SilenceDurationMs = 15000
        };
}
