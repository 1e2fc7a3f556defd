using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace PrivoTra;

/// <summary>
/// Cover images on disk: pixel size, saving (downscaled past a maximum size) and safe loading.
/// </summary>
internal static class ImageHelper
{
    /// <summary>
    /// Any decode failure, empty or null input, or a zero side returns false with both outputs left
    /// at 0.
    /// </summary>
    public static bool TryGetImageDimensions(byte[]? data, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (data == null || data.Length == 0)
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(data, writable: false);
            // DelayCreation reads the size without decoding the full pixel data.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None).Frames[0];
            width = frame.PixelWidth;
            height = frame.PixelHeight;
            return width > 0 && height > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Saves the image under its name and content hash; an image larger than maxDimension is
    /// re-encoded as JPEG at that size. Returns the file path.
    /// </summary>
    public static string SaveCoverToDisk(byte[] data, string directory, string name, int maxDimension)
    {
        Directory.CreateDirectory(directory);
        string extension = GetExtension(data);
        // Only images whose longer side exceeds maxDimension are re-encoded. Undecodable data is
        // saved as received, with its sniffed extension.
        if (TryGetImageDimensions(data, out int width, out int height) && Math.Max(width, height) > maxDimension)
        {
            data = Downscale(data, width >= height, maxDimension);
            extension = ".jpg";
        }

        // The hash covers the bytes actually written: the first 12 hex characters of their
        // SHA-256. Identical content under the same name maps to one file, and an existing file is
        // not rewritten.
        string hash = Convert.ToHexString(SHA256.HashData(data))[..12].ToLowerInvariant();
        string path = Path.Combine(directory, $"{SafeName(name)}_{hash}{extension}");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, data);
        }
        return path;
    }

    public static BitmapImage? LoadBitmapSafe(string path, int decodePixelWidth)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad together with an in-memory copy leaves no file handle open. Freeze lets the
            // bitmap be handed from a worker thread to the UI.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
            if (decodePixelWidth > 0)
            {
                image.DecodePixelWidth = decodePixelWidth;
            }
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            LogService.Warning($"[Image] Could not load '{path}': {ex.Message}");
            return null;
        }
    }

    private static byte[] Downscale(byte[] data, bool landscape, int maxDimension)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(data, writable: false);
        // Only one axis is set, so the aspect ratio is kept and the longer side becomes
        // maxDimension.
        if (landscape)
        {
            image.DecodePixelWidth = maxDimension;
        }
        else
        {
            image.DecodePixelHeight = maxDimension;
        }
        image.EndInit();
        image.Freeze();

        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private static string GetExtension(byte[] data)
    {
        // Detected from leading signature bytes. Anything unrecognised gets .jpg.
        if (data.Length >= 4 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G') return ".png";
        if (data.Length >= 3 && data[0] == (byte)'G' && data[1] == (byte)'I' && data[2] == (byte)'F') return ".gif";
        if (data.Length >= 2 && data[0] == (byte)'B' && data[1] == (byte)'M') return ".bmp";
        if (data.Length >= 12 && data[8] == (byte)'W' && data[9] == (byte)'E' && data[10] == (byte)'B' && data[11] == (byte)'P') return ".webp";
        return ".jpg";
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        // Leading and trailing spaces, dots and underscores are trimmed. The result is cut to 80
        // characters, and an empty name becomes "cover".
        string safe = new string((name ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.', '_');
        if (safe.Length > 80)
        {
            safe = safe[..80];
        }
        return safe.Length == 0 ? "cover" : safe;
    }
}
