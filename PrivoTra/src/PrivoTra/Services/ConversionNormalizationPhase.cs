namespace PrivoTra.Services;

/// <summary>The two ffmpeg passes of loudness normalization: measure the file, then apply the measured values.</summary>
public enum ConversionNormalizationPhase
{
    /// <summary>
    /// Measure must run first, because Apply needs its loudness values.
    /// </summary>
    Measure,
    Apply
}
