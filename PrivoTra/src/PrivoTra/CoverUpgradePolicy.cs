/*
 * Decides whether a downloaded or local image may replace the existing cover art, and searches
 * candidate URLs for such a replacement. CoverUpgradeSearch.FindVerifiedAsync reads the reference
 * cover and downloads up to three distinct http(s) candidates under one shared five-second budget.
 * For each candidate it asks CoverUpgradePolicy.IsMatchingUpgrade whether this is the same artwork
 * at a higher resolution; a matching catalog identity can accept a candidate the visual test
 * rejects. The first accepted candidate is saved to disk. When identity was the reason for
 * acceptance, the SHA-256 of the saved file becomes the evidence that IsAcceptedReplacement can
 * check against that file. The policy checks cap input at MaximumCoverFileByteLength and turn
 * exceptions into rejection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace PrivoTra;

internal static class CoverUpgradePolicy
{
    /// <summary>
    /// 20 MiB, that is 20,971,520 bytes; the same cap applies to local files, downloaded bodies and
    /// bytes being hashed.
    /// </summary>
    internal const int MaximumCoverFileByteLength = 20 * 1024 * 1024;

    /// <summary>
    /// Accepts a visual match with the reference first. Failing that, the evidence's identity must
    /// match the given tags and its stored hash must equal the hash of the candidate file's current
    /// bytes, so a file changed after saving loses identity-based acceptance.
    /// </summary>
    public static bool IsAcceptedReplacement(
        string referencePath,
        string candidatePath,
        CoverReplacementEvidence? evidence,
        string title,
        string artist,
        string album)
    {
        if (IsMatchingUpgrade(referencePath, candidatePath))
            return true;

        try
        {
            // The && chain short-circuits: null evidence skips all file access, and the length
            // check runs before ReadAllBytes so an oversized file is never loaded.
            return evidence is not null
                && evidence.Identity.Matches(title, artist, album)
                && new FileInfo(candidatePath).Length <= MaximumCoverFileByteLength
                && IsUsableCatalogCover(File.ReadAllBytes(candidatePath), evidence.ContentHash);
        }
        catch { return false; }
    }

    /// <summary>
    /// expectedHash is compared ordinally against uppercase hex, which is what Convert.ToHexString
    /// produces, so a lowercase hash never matches. The image must then decode and be nearly square
    /// with a short edge of at least 300 pixels.
    /// </summary>
    internal static bool IsUsableCatalogCover(byte[] bytes, string? expectedHash = null)
    {
        try
        {
            if (bytes.Length == 0 || bytes.Length > MaximumCoverFileByteLength
                || (expectedHash is not null && Convert.ToHexString(SHA256.HashData(bytes)) != expectedHash))
            {
                return false;
            }

            var frame = Decode(bytes);
            var shortEdge = Math.Min(frame.PixelWidth, frame.PixelHeight);
            var longEdge = Math.Max(frame.PixelWidth, frame.PixelHeight);
            // Example: 600x720 passes (720 <= 750); 600x800 fails (800 > 750); 299x299 fails on
            // the short edge.
            return shortEdge >= 300 && longEdge <= shortEdge * 1.25;
        }
        catch { return false; }
    }

    /// <summary>Returns whether the file is a decodable non-empty image under the cover import limit.</summary>
    public static bool IsValidCoverFile(string path)
    {
        // A missing file, zero length, oversize or a decode failure all return false; beyond
        // nonzero dimensions there is no size or aspect rule, unlike IsUsableCatalogCover.
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length <= 0 || file.Length > MaximumCoverFileByteLength)
                return false;

            var frame = Decode(File.ReadAllBytes(path));
            return frame.PixelWidth > 0 && frame.PixelHeight > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns whether <paramref name="candidatePath"/> depicts the same artwork at a higher resolution than
    /// <paramref name="referencePath"/>.
    /// </summary>
    public static bool IsMatchingUpgrade(string referencePath, string candidatePath)
    {
        try
        {
            // Lengths are checked before either file is read; a missing file makes FileInfo.Length
            // throw, and the catch turns that into false.
            if (new FileInfo(referencePath).Length > MaximumCoverFileByteLength
                || new FileInfo(candidatePath).Length > MaximumCoverFileByteLength)
            {
                return false;
            }

            return IsMatchingUpgrade(File.ReadAllBytes(referencePath), File.ReadAllBytes(candidatePath));
        }
        catch { return false; }
    }

    /// <summary>
    /// Manual selection may replace embedded artwork; dependent Player rows may be updated only when their
    /// current source and managed path still identify a successful internal replacement.
    /// </summary>
    public static bool CanReplace(string source, string currentPath, string expectedPath, bool manual)
        => manual || (string.Equals(source, "Player", StringComparison.Ordinal) && string.Equals(currentPath, expectedPath, StringComparison.OrdinalIgnoreCase));

    public static bool IsMatchingUpgrade(byte[] reference, byte[] candidate)
        => IsMatchingUpgrade(reference, candidate, out _);

    /// <summary>
    /// reason starts as invalid_image, becomes not_higher_resolution once both images decode, and
    /// ends as accepted or different_artwork with the scores. The resolution test runs first, so
    /// the pixel comparison only runs for a larger candidate.
    /// </summary>
    public static bool IsMatchingUpgrade(byte[] reference, byte[] candidate, out string reason)
    {
        reason = "invalid_image";
        try
        {
            var referenceFrame = Decode(reference);
            var candidateFrame = Decode(candidate);
            var referenceShortEdge = Math.Min(referenceFrame.PixelWidth, referenceFrame.PixelHeight);
            // A 2048-pixel cover provides more than enough visual detail and remains aligned with Player's
            // library cap.
            var candidateShortEdge = (int)(Math.Min(candidateFrame.PixelWidth, candidateFrame.PixelHeight)
                * Math.Min(1.0, 2048.0 / candidateFrame.PixelWidth));
            reason = $"not_higher_resolution reference={referenceFrame.PixelWidth}x{referenceFrame.PixelHeight}, candidate={candidateFrame.PixelWidth}x{candidateFrame.PixelHeight}";
            // Example: reference 600x600 against candidate 3000x3000 gives 3000*(2048/3000)=2048 >
            // 600, so the comparison continues. A 4000x2000 candidate counts as 2000*0.512=1024,
            // because the cap scales by width only. Equal edges are rejected.
            if (candidateShortEdge <= referenceShortEdge) return false;

            // The loops index candidateSample by referenceSample's length, so a shorter candidate
            // array throws and is reported as invalid_image.
            var referenceSample = Sample(referenceFrame);
            var candidateSample = Sample(candidateFrame);

            var difference = 0.0;
            var referenceAverage = 0.0;
            var candidateAverage = 0.0;
            for (var index = 0; index < referenceSample.Length; index++)
            {
                difference += Math.Abs(referenceSample[index] - candidateSample[index]);
                referenceAverage += referenceSample[index];
                candidateAverage += candidateSample[index];
            }
            referenceAverage /= referenceSample.Length;
            candidateAverage /= candidateSample.Length;

            var referenceVariance = 0.0;
            var candidateVariance = 0.0;
            var covariance = 0.0;
            for (var index = 0; index < referenceSample.Length; index++)
            {
                var referenceDeviation = referenceSample[index] - referenceAverage;
                var candidateDeviation = candidateSample[index] - candidateAverage;
                referenceVariance += referenceDeviation * referenceDeviation;
                candidateVariance += candidateDeviation * candidateDeviation;
                covariance += referenceDeviation * candidateDeviation;
            }

            // colorSimilarity is 1 minus the mean absolute channel difference, in 0..1.
            // structuralSimilarity is the Pearson correlation of the channel values, clamped to
            // [-1, 1]. When either sample is flat, the correlation is undefined, so the color
            // score stands in for it.
            var colorSimilarity = 1 - difference / referenceSample.Length;
            var structuralSimilarity = referenceVariance > 1e-9 && candidateVariance > 1e-9
                ? Math.Clamp(covariance / Math.Sqrt(referenceVariance * candidateVariance), -1, 1)
                : colorSimilarity;
            // The structural coefficient ignores global brightness changes, while the color term penalizes them;
            // the combined average weighs both.
            var combinedSimilarity = (colorSimilarity + structuralSimilarity) / 2;
            // Example: color 0.95 and structure 0.86 average 0.905, accepted. Color 0.82 and
            // structure 0.82 average 0.82, but the second rule accepts it. Color 0.99 and
            // structure 0.5 average 0.745, rejected.
            var accepted = combinedSimilarity >= 0.9 || (colorSimilarity >= 0.8 && structuralSimilarity >= 0.8);
            reason = $"{(accepted ? "accepted" : "different_artwork")} similarity={combinedSimilarity:F3}, color={colorSimilarity:F3}, structure={structuralSimilarity:F3}, reference={referenceFrame.PixelWidth}x{referenceFrame.PixelHeight}, candidate={candidateFrame.PixelWidth}x{candidateFrame.PixelHeight}";
            return accepted;
        }
        catch
        {
            reason = "invalid_image";
            return false;
        }
    }

    /// <summary>
    /// OnLoad caching loads the pixels before the stream is disposed at method exit. The long cast
    /// keeps width*height from overflowing int. Images over 32,000,000 pixels throw, and every
    /// caller's catch turns that into rejection.
    /// </summary>
    private static BitmapFrame Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if ((long)frame.PixelWidth * frame.PixelHeight > 32_000_000)
            throw new InvalidDataException("Cover dimensions exceed the comparison limit.");
        return frame;
    }

    /// <summary>
    /// Scales each frame to about 32 pixels per side regardless of aspect ratio and converts it to
    /// Bgra32. It keeps the first three bytes of each 4-byte pixel as doubles in 0..1 and drops
    /// alpha.
    /// </summary>
    private static double[] Sample(BitmapSource frame)
    {
        var scaled = new System.Windows.Media.Imaging.TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(
            32.0 / frame.PixelWidth, 32.0 / frame.PixelHeight));
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            scaled, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);

        var sample = new double[converted.PixelWidth * converted.PixelHeight * 3];
        for (var index = 0; index < sample.Length / 3; index++)
        for (var channel = 0; channel < 3; channel++)
            sample[index * 3 + channel] = pixels[index * 4 + channel] / 255.0;
        return sample;
    }
}

/// <summary>
/// Downloads candidate covers and returns a saved path with optional evidence, or an empty path
/// when the reference artwork is kept.
/// </summary>
internal static class CoverUpgradeSearch
{
    /// <summary>
    /// Passes no identity, so verifiedCatalogCover is always false, evidence is always null, and
    /// acceptance rests on visual matching alone.
    /// </summary>
    public static async Task<string> FindAsync(
        HttpClient client,
        string referencePath,
        IEnumerable<string> urls,
        string directory,
        CancellationToken cancellationToken = default)
        => (await FindVerifiedAsync(client, referencePath, urls, directory, null, cancellationToken)).Path;

    public static async Task<Result> FindVerifiedAsync(
        HttpClient client,
        string referencePath,
        IEnumerable<string> urls,
        string directory,
        CoverIdentityEvidence? identity,
        CancellationToken cancellationToken = default)
    {
        // A missing reference returns before the budget exists, so no timeout or download is
        // involved.
        if (!File.Exists(referencePath))
        {
            LogService.Info("[CoverUpgrade] Player artwork retained: reference_unavailable");
            return new Result("", null);
        }

        // The linked source joins caller cancellation with a five-second cap over the whole
        // search: reading the reference, every download and the save. The catches tell canceled
        // from search_timeout by checking the caller's token.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            if (new FileInfo(referencePath).Length > CoverUpgradePolicy.MaximumCoverFileByteLength)
            {
                LogService.Info("[CoverUpgrade] Player artwork retained: reference_too_large");
                return new Result("", null);
            }

            var reference = await File.ReadAllBytesAsync(referencePath, budget.Token);
            var attempted = 0;
            // Take(3) runs before the scheme and placeholder checks, so an invalid URL still uses
            // up one of the three slots; attempted counts only the URLs actually requested.
            foreach (var url in urls.Where(url => !string.IsNullOrWhiteSpace(url)).Distinct(StringComparer.Ordinal).Take(3))
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                    || DeezerCoverHelper.IsPlaceholderUrl(url))
                {
                    continue;
                }

                attempted++;
                try
                {
                    using var response = await client.GetAsync(HighResolutionUrl(uri), HttpCompletionOption.ResponseHeadersRead, budget.Token);
                    response.EnsureSuccessStatusCode();
                    var bytes = await CoverContentReader.ReadAsync(response.Content, budget.Token,
                        CoverUpgradePolicy.MaximumCoverFileByteLength);
                    var accepted = CoverUpgradePolicy.IsMatchingUpgrade(reference, bytes, out var decision);
                    // Identity acceptance needs all of these: the URL equals the identity's
                    // candidate URL exactly, the identity matches its own requested tags, and the
                    // bytes form a usable catalog cover. On the second host suffix checked by
                    // HighResolutionUrl, the body must also be at least 15 KiB.
                    var verifiedCatalogCover = identity is not null
                        && string.Equals(url, identity.Candidate.Url, StringComparison.Ordinal)
                        && identity.Matches(identity.RequestedTitle, identity.RequestedArtist, identity.RequestedAlbum)
                        && CoverUpgradePolicy.IsUsableCatalogCover(bytes)
                        // A correctly identified Deezer fallback placeholder is not artwork upgrade evidence.
                        && (!uri.Host.EndsWith(".dzcdn.net", StringComparison.OrdinalIgnoreCase) || bytes.Length >= 15 * 1024);
                    if (!accepted && verifiedCatalogCover) decision = "accepted_catalog_identity source=" + identity!.Candidate.Source;
                    LogService.Info($"[CoverUpgrade] Candidate host={uri.Host}, {decision}");
                    // A rejected candidate is only logged. HTTP errors and read or decode failures
                    // land in the general catch below, and the loop moves on to the next URL
                    // either way.
                    if (!accepted && !verifiedCatalogCover) continue;
                    // Rechecks the budget before writing, so a budget that ran out during the
                    // comparison saves nothing.
                    budget.Token.ThrowIfCancellationRequested();
                    var path = ImageHelper.SaveCoverToDisk(bytes, directory, "cover_upgrade", 2048);
                    // The hash is taken from the file as written, which is what
                    // IsAcceptedReplacement reads back, rather than from the downloaded bytes.
                    var evidence = verifiedCatalogCover && File.Exists(path)
                        ? new CoverReplacementEvidence(identity!, Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, budget.Token))))
                        : null;
                    return new Result(path, evidence);
                }
                catch (OperationCanceledException) when (budget.IsCancellationRequested)
                {
                    // Only cancellation from the budget or the caller ends the whole search. Any
                    // other OperationCanceledException, such as HttpClient's own timeout, falls to
                    // the next catch and the next URL is tried.
                    LogService.Info("[CoverUpgrade] Player artwork retained: " + (cancellationToken.IsCancellationRequested
                        ? "canceled" : "search_timeout"));
                    return new Result("", null);
                }
                catch (Exception ex) { LogService.Info("[CoverUpgrade] Candidate unavailable: " + ex.Message); }
            }

            // attempted=0 separates "no usable URL" from "all candidates rejected or failed".
            LogService.Info($"[CoverUpgrade] Player artwork retained: {(attempted == 0 ? "no_candidate_urls" : "no_accepted_candidate")}, attempted={attempted}");
        }
        catch (OperationCanceledException)
        {
            LogService.Info("[CoverUpgrade] Player artwork retained: " + (cancellationToken.IsCancellationRequested
                ? "canceled" : "search_timeout"));
        }
        catch (Exception ex) { LogService.Info("[CoverUpgrade] Player artwork retained: " + ex.Message); }
        return new Result("", null);
    }

    /// <summary>
    /// An empty Path means the reference artwork is kept; Evidence is set only for identity-based
    /// acceptance.
    /// </summary>
    internal sealed record Result(string Path, CoverReplacementEvidence? Evidence = null);

    /// <summary>
    /// Rewrites the size segment for three known hosts to request a larger rendition:
    /// "/600x600bb.jpg" becomes "/1200x1200bb.jpg", "/500x500-…" becomes "/1000x1000-…", and a
    /// trailing "-250" or "-500" becomes "-1200". Other hosts are returned unchanged.
    /// </summary>
    internal static string HighResolutionUrl(Uri uri)
    {
        var value = uri.AbsoluteUri;
        if (uri.Host.EndsWith(".mzstatic.com", StringComparison.OrdinalIgnoreCase))
            return Regex.Replace(value, @"/\d+x\d+bb(?=[.\-])", "/1200x1200bb", RegexOptions.IgnoreCase);
        if (uri.Host.EndsWith(".dzcdn.net", StringComparison.OrdinalIgnoreCase))
            return Regex.Replace(value, @"/\d+x\d+(?=-)", "/1000x1000", RegexOptions.IgnoreCase);
        if (uri.Host.Equals("coverartarchive.org", StringComparison.OrdinalIgnoreCase))
            return Regex.Replace(value, @"-(?:250|500)(?=$|\?)", "-1200");
        return value;
    }
}
