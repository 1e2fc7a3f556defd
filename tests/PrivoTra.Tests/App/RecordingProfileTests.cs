using Xunit;

namespace PrivoTra.Tests.App;

public class RecordingProfileTests
{
    [Fact]
    public void Out_of_range_profile_is_clamped_to_its_limits_with_padding_corrected_separately()
    {
        var profile = new RecordingProfile
        {
            MinSongDurationSeconds = 4000, DiscardShortSeconds = -5, SilenceThreshold = 0, SilenceDurationMs = 0,
            LeadingPaddingMs = -1, TrailingPaddingMs = 9000, RecordingGainDb = 12
        };

        profile.ValidateAndCorrect();
        Assert.Equal((3600, 0, 0.0001, 1, 6.0), (profile.MinSongDurationSeconds, profile.DiscardShortSeconds,
            profile.SilenceThreshold, profile.SilenceDurationMs, profile.RecordingGainDb));
        Assert.False(profile.IsValid());

        profile.ValidatePaddingAndCorrect();
        Assert.Equal((0, 5000), (profile.LeadingPaddingMs, profile.TrailingPaddingMs));
        Assert.True(profile.IsValid());
    }
}
