/*
 * Checks that RecordingProfile.ValidateAndCorrect clamps each out-of-range field to its limit, so
 * that IsValid turns true.
 */
using Xunit;

namespace PrivoTra.Tests.Core;

public class RecordingProfileTests
{
    [Fact]
    public void Out_of_range_profile_is_clamped_to_its_limits()
    {
        var profile = new PrivoTra.Core.Models.RecordingProfile
        {
            MinSongDurationSeconds = 4000, DiscardShortSeconds = -5, SilenceThreshold = 0, SilenceDurationMs = 0,
            LeadingPaddingMs = -1, TrailingPaddingMs = 9000, RecordingGainDb = 12
        };
        Assert.False(profile.IsValid());

        profile.ValidateAndCorrect();
        // The limits seen here are: at most 3600 s minimum song length, no negative discard or
        // leading padding, a threshold of at least 0.0001, a silence duration of at least 1 ms,
        // trailing padding of at most 5000 ms and gain of at most 6 dB.
        Assert.Equal((3600, 0, 0.0001, 1, 0, 5000, 6.0), (profile.MinSongDurationSeconds, profile.DiscardShortSeconds,
            profile.SilenceThreshold, profile.SilenceDurationMs, profile.LeadingPaddingMs, profile.TrailingPaddingMs,
            profile.RecordingGainDb));
        Assert.True(profile.IsValid());
    }
}
