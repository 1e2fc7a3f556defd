/*
 * Asks a version endpoint whether a newer release exists. It sends the product code, the app code
 * and the running version as query parameters, parses the JSON reply into VersionInfo and compares
 * latest_version with the entry assembly's version. Network errors, timeouts and JSON errors
 * become Failed, while any other exception reaches the caller. FormatFileSize turns a byte count
 * into text for display.
 */
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivoTra;

/// <summary>
/// 向厂商服务器查询是否有新版本。服务器不可达或应答无效时报告 Failed。
/// </summary>
public static class UpdateChecker
{
    // The code names no update endpoint; this one follows the vendor's other wp-json endpoints.
    private const string VersionApiUrl = "https://www.vendor.example/wp-json/vendor/v1/version";
    private const string ProductCode = "main";
    private const string AppCode = "privotra-desktop";

    /// <summary>
    /// One HttpClient is shared by all checks. Its 15-second timeout surfaces as
    /// TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        Failed
    }

    public sealed class VersionInfo
    {
        [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
        [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
        [JsonPropertyName("file_size")] public long FileSize { get; set; }
        [JsonPropertyName("is_critical")] public bool IsCritical { get; set; }
        [JsonPropertyName("release_date")] public string ReleaseDate { get; set; } = "";
        /// <summary>Changelog per language code (en-US, zh-CN, …).</summary>
        [JsonPropertyName("changelog")] public Dictionary<string, string> Changelog { get; set; } = new();
    }

    public sealed class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; init; }
        /// <summary>Set only when a newer version is available.</summary>
        public VersionInfo? VersionInfo { get; init; }
    }

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        var current = CurrentVersion();
        try
        {
            var url = $"{VersionApiUrl}?product_code={ProductCode}&app_code={AppCode}&version={Uri.EscapeDataString(current.ToString())}";
            var json = await _http.GetStringAsync(url);
            var info = JsonSerializer.Deserialize<VersionInfo>(json);
            // Version.TryParse needs two to four numeric parts, so a reply such as "1.2.0-beta",
            // or one with no latest_version, ends as Failed.
            if (info == null || !Version.TryParse(info.LatestVersion, out var latest))
            {
                LogService.Warning("[Update] Version response has no valid latest_version");
                return new UpdateCheckResult { Status = UpdateCheckStatus.Failed };
            }

            if (latest <= current)
                return new UpdateCheckResult { Status = UpdateCheckStatus.UpToDate };

            LogService.Info($"[Update] New version available: {info.LatestVersion} (current {current})");
            return new UpdateCheckResult { Status = UpdateCheckStatus.UpdateAvailable, VersionInfo = info };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            LogService.Warning("[Update] Update check failed", ex);
            return new UpdateCheckResult { Status = UpdateCheckStatus.Failed };
        }
    }

    public static string FormatFileSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        // A negative count is treated as 0 B.
        double size = Math.Max(0, bytes);
        int unit = 0;
        // Divides by 1024 until the value drops below 1024 or TB is reached. Example: 1,572,864
        // bytes becomes 1536 KB, then 1.5, giving "1.5 MB" with the current culture's decimal
        // separator.
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // Plain bytes are shown without decimals, for example "512 B". Larger units keep up to two
        // decimals.
        return unit == 0
            ? $"{size:0} {units[unit]}"
            : size.ToString("0.##", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    private static Version CurrentVersion() =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0);
}
