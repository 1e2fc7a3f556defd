/*
 * Checks that LyricsCandidateMatcher.Score accepts a candidate (score 0 or more) only for the same
 * song and ranks exact title and album matches highest. Also checks that synced lyrics are
 * flattened to plain text for embedding.
 */
using Xunit;

namespace PrivoTra.Tests.Library;

public class LyricsCandidateMatcherTests
{
    [Theory]
    [InlineData("Calvin Harris feat. Rihanna", "This Is What You Came For", "Calvin Harris", "This Is What You Came For")]
    public void Same_song_written_differently_is_accepted(string artist, string title, string candidateArtist, string candidateTitle)
    {
        // The featured artist in the query does not stop a match with the main artist alone.
        Assert.True(LyricsCandidateMatcher.Score(artist, title, null, candidateArtist, candidateTitle, null) >= 0);
    }

    [Theory]
    [InlineData("Queen", "Bohemian Rhapsody", "Queen", "Radio Ga Ga")]
    [InlineData("Queen", "Bohemian Rhapsody", "Panic! at the Disco", "Bohemian Rhapsody")]
    public void Another_title_or_artist_is_rejected(string artist, string title, string candidateArtist, string candidateTitle)
    {
        // Even with an identical album, a different title or a different artist gives a negative
        // score.
        Assert.True(LyricsCandidateMatcher.Score(artist, title, "A Night at the Opera", candidateArtist, candidateTitle, "A Night at the Opera") < 0);
    }

    [Fact]
    public void Exact_title_and_matching_album_rank_above_looser_candidates()
    {
        // The album matches despite letter case and a "(Deluxe)" suffix. Another album, or a title
        // with an added "(Live)", still scores 0 or more, but lower.
        int exact = LyricsCandidateMatcher.Score("Queen", "Love of My Life", "A Night at the Opera", "Queen", "Love of My Life", "A Night At The Opera (Deluxe)");
        int otherAlbum = LyricsCandidateMatcher.Score("Queen", "Love of My Life", "A Night at the Opera", "Queen", "Love of My Life", "Live Killers");
        int looserTitle = LyricsCandidateMatcher.Score("Queen", "Love of My Life", "A Night at the Opera", "Queen", "Love of My Life (Live)", "A Night at the Opera");

        Assert.True(exact > otherAlbum && exact > looserTitle && otherAlbum >= 0 && looserTitle >= 0);
    }

    [Fact]
    public void Synced_lyrics_are_embedded_as_plain_text()
    {
        // The [ar:] tag line is dropped, and line and word timestamps are removed. A line with two
        // timestamps appears once, CRLF becomes LF, the run of blank lines collapses to one, and
        // trailing spaces are trimmed.
        var result = new LyricsResult { SyncedLyrics = "[ar:Queen]\r\n[00:01.20]Is this the real life?\r\n[00:04.10][01:30.00]Is this <00:05.00>just fantasy?\r\n\r\n\r\n\r\n[00:09.00]Caught in a landslide  " };

        Assert.Equal("Is this the real life?\nIs this just fantasy?\n\nCaught in a landslide", result.GetEmbeddedLyrics());
    }
}
