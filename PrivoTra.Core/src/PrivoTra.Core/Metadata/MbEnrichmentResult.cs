/*
 * Holds one metadata lookup result from any source. Text fields start empty, numbers start null
 * and Source starts as "Unknown", so a result that was never filled reads as all-missing to the
 * merge rules.
 */
namespace PrivoTra;

/// <summary>
/// Generische Ergebnis-Klasse, unabhängig von der Quelle (AcoustID, MB, Discogs usw.)
/// </summary>
public class MbEnrichmentResult
{
    /// <summary>
    /// While this is false, its default, the merge methods ignore the whole result.
    /// </summary>
    public bool Found { get; set; }
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public string AlbumArtist { get; set; } = "";
    public string Year { get; set; } = "";
    public string Genre { get; set; } = "";
    public string[] Artists { get; set; } = Array.Empty<string>();
    /// <summary>
    /// A null, zero or negative number counts as missing.
    /// </summary>
    public int? TrackNumber { get; set; }
    public int? DiscNumber { get; set; }
    public CoverIdentityEvidence? CoverIdentity { get; set; }
    public string CoverUrl { get; set; } = "";
    public string RecordingId { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public string ReleaseGroupId { get; set; } = "";
    public string Source { get; set; } = "Unknown";
}
