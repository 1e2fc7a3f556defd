namespace PrivoTra;

/// <summary>
/// Per-placeholder preview state: the source rank of the shown text and cover, and whether either
/// is frozen against further automatic updates.
/// </summary>
public sealed class PreviewRankState
{
    public int TextRank { get; set; }
    public int CoverRank { get; set; }
    public bool FreezeText { get; set; }
    public bool FreezeCover { get; set; }
}
