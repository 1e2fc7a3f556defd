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

    [Fact]
    public void Cover_request_gate_admits_one_download_per_session_and_track_until_it_exits()
    {
        var gate = new ArtworkRequestGate();
        object sessionA = new(), sessionB = new();

        Assert.True(gate.TryEnter(sessionA, "Artist|Song"));
        Assert.False(gate.TryEnter(sessionA, "Artist|Song"));
        Assert.True(gate.TryEnter(sessionB, "Artist|Song"));
        Assert.True(gate.Contains(sessionA, "Artist|Song"));

        gate.Exit(sessionA, "Artist|Song");

        Assert.False(gate.Contains(sessionA, "Artist|Song"));
        Assert.True(gate.TryEnter(sessionA, "Artist|Song"));
    }
}
