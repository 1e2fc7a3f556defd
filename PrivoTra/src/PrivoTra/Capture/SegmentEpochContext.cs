namespace PrivoTra;

/// <summary>
/// Identifies one capture epoch across boundary finalization, naming, uploads,
/// metadata, and album-art updates. Use <see cref="Empty"/> when no capture is present.
/// </summary>
internal readonly record struct SegmentEpochContext(
    long EpochId,
    DateTime StartUtc,
    DateTime BoundaryUtc,
    DateTime BackfillAfterUtc,
    string BoundarySource,
    long SegmentId,
    string CorrelationId,
    string WavPath)
{
    /// <summary>
    /// Not set by Empty or the positional constructor, so it stays DateTime.MinValue unless given
    /// with an initializer.
    /// </summary>
    public DateTime MetadataBoundaryUtc { get; init; }

    public static SegmentEpochContext Empty { get; } = new(
        0,
        DateTime.MinValue,
        DateTime.MinValue,
        DateTime.MinValue,
        string.Empty,
        0,
        string.Empty,
        string.Empty);

    /// <summary>
    /// Any non-positive EpochId counts as empty, not only the Empty instance, so callers should
    /// test IsEmpty rather than compare with Empty.
    /// </summary>
    public bool IsEmpty => EpochId <= 0;
}
