using PrivoTra;
using Xunit;

namespace PrivoTra.Tests.Smtc;

public class SmtcMonitorRulesTests
{
    [Theory]
    [InlineData(" ", null, "")]
    [InlineData("Song", "Artist", "Artist|Song")]
    public void Identity_key_is_empty_without_identity_and_matches_the_track_id_format(string? title, string? artist, string expected)
    {
        Assert.Equal(expected, SmtcMonitor.BuildIdentityKey(title, artist));
    }
}
