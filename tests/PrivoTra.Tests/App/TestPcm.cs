/*
 * Builds mono float PCM byte arrays from compact "level*frames" text for the boundary tests.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace PrivoTra.Tests.App;

internal static class TestPcm
{
    /// <summary>Mono float PCM from parts "level*frames", e.g. "0.5*1600 0*400"; samples alternate in sign.</summary>
    public static byte[] Mono(string parts)
    {
        // The sign alternates over the whole output, not per part: "0.5*3 0*1" gives 0.5, -0.5,
        // 0.5, -0. A part without "*" throws.
        var samples = parts.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('*'))
            .SelectMany(p => Enumerable.Repeat(float.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1])))
            .Select((level, i) => i % 2 == 0 ? level : -level)
            .ToArray();
        return MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
    }
}
