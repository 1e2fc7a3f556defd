namespace PrivoTra;

/// <summary>
/// Output formats, bitrates and importable file types the program offers.
/// </summary>
internal static class AudioFormatCatalog
{
    private static readonly int[] StandardBitrates = { 128, 192, 256, 320 };
    private static readonly int[] OpusBitrates = { 96, 128, 160, 192, 256 };

    public static IReadOnlyList<string> StandardOutputFormats { get; } = new[] { "MP3", "AAC", "M4A", "OGG", "OPUS", "WMA" };

    public static IReadOnlyList<string> LosslessOutputFormats { get; } = new[] { "FLAC", "WAV" };

    /// <summary>
    /// M4R is export-only. Import extensions come from the two lists above, which must stay
    /// declared before that set because static initializers run in text order.
    /// </summary>
    public static IReadOnlyList<string> RingtoneExportFormats { get; } =
        new[] { "M4R", "MP3", "M4A", "AAC", "WMA", "OGG", "OPUS", "FLAC", "WAV" };

    /// <summary>File extensions (lower case, with dot) that can be imported into the library.</summary>
    public static IReadOnlySet<string> SupportedImportExtensions { get; } = new HashSet<string>(
        StandardOutputFormats.Concat(LosslessOutputFormats).Select(format => "." + format.ToLowerInvariant()),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Formats with an empty option list take no bitrate setting: OGG, FLAC, WAV, M4R and null.
    /// </summary>
    public static bool SupportsBitrate(string? format) => GetBitrateOptions(format).Count > 0;

    public static bool SupportsFlacCompression(string? format)
        => string.Equals(format, "FLAC", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<int> GetBitrateOptions(string? format) => format?.ToUpperInvariant() switch
    {
        "MP3" or "AAC" or "M4A" or "WMA" => StandardBitrates,
        "OPUS" => OpusBitrates,
        _ => Array.Empty<int>()
    };

    /// <summary>
    /// The 256 fallback is also returned for formats that take no bitrate, so it only means
    /// something when SupportsBitrate is true.
    /// </summary>
    public static int GetDefaultBitrate(string? format) => format?.ToUpperInvariant() switch
    {
        "MP3" => 320,
        "OPUS" => 160,
        _ => 256
    };
}
