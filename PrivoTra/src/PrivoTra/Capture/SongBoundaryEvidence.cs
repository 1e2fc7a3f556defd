/*
 * Combines boundary search plans from a media-change notice and a timeline jump by intersecting
 * their frame ranges. It accepts each source at most once and leaves the plan unchanged on a
 * conflict.
 */
namespace PrivoTra;

/// <summary>Merges SMTC and timeline evidence for one proven song change.</summary>
internal sealed class SongBoundaryEvidence(
    CutTriggerSource source, SpytifyBoundaryFinder.Plan search)
{
    private readonly HashSet<CutTriggerSource> _sources = [source];

    internal SpytifyBoundaryFinder.Plan Search { get; private set; } = search;
    internal bool HasTimeline => _sources.Contains(CutTriggerSource.Timeline);

    internal string Merge(CutTriggerSource source, SpytifyBoundaryFinder.Plan incoming)
    {
        if (source is not CutTriggerSource.MediaChange and not CutTriggerSource.Timeline)
            return "unsupported";
        if (_sources.Contains(source))
            return "duplicate";
        // For example, [1000, 5000] merged with [3000, 8000] narrows to [3000, 5000]; disjoint
        // ranges return conflict without recording the source.
        var lo = Math.Max(Search.Lo, incoming.Lo);
        var hi = Math.Min(Search.Hi, incoming.Hi);
        if (lo >= hi)
            return "conflict";
        _sources.Add(source);
        Search = Search with
        {
            Lo = lo,
            Hi = hi,
            SkipLo = Math.Max(Search.SkipLo, lo),
            SkipHi = Math.Min(Search.SkipHi, hi),
            Expected = Math.Clamp(Search.Expected, lo, hi),
        };
        return "combined";
    }
}
