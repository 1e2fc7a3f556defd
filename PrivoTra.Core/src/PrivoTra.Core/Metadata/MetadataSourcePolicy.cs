/*
 * Keeps a process-wide, in-memory record of failed remote queries, keyed by source plus query.
 * Callers check TryEnter before a request, then report RecordSuccess or RecordFailure. A success
 * clears the entry. A failure stores a retry time whose length depends on the exception and the
 * attempt count. Keys are trimmed and compared case-insensitively.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;

namespace PrivoTra;

/// <summary>
/// Process-wide cool-down for requests that already reached a remote source but failed.
/// This is intentionally in-memory: a restart gives transient catalogue/network outages
/// a fresh chance while still preventing hundreds of immediate retries inside one run.
/// </summary>
public static class MetadataSourcePolicy
{
    private static readonly ConcurrentDictionary<string, Failure> Failures =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool TryEnter(string source, string queryKey, out TimeSpan retryAfter)
    {
        retryAfter = TimeSpan.Zero;
        var key = BuildKey(source, queryKey);
        if (!Failures.TryGetValue(key, out var failure))
            return true;

        retryAfter = failure.RetryAfterUtc - DateTime.UtcNow;
        if (retryAfter > TimeSpan.Zero)
        {
            CoreLog.Info($"[{source}] Temporarily skipped for query '{queryKey}', retry in {retryAfter.TotalSeconds:F0}s");
            return false;
        }

        // Once the retry time has passed, the entry is removed, so retryAfter stays zero or
        // negative and the attempt count restarts at 1 on the next failure.
        Failures.TryRemove(key, out _);
        return true;
    }

    public static void RecordSuccess(string source, string queryKey)
        => Failures.TryRemove(BuildKey(source, queryKey), out _);

    public static void RecordFailure(string source, string queryKey, Exception exception)
    {
        var key = BuildKey(source, queryKey);
        // Attempts escalate only when a failure is recorded while the previous entry still exists.
        var attempts = Failures.TryGetValue(key, out var previous) ? previous.Attempts + 1 : 1;
        var delay = ResolveDelay(exception, attempts);
        Failures[key] = new Failure(DateTime.UtcNow + delay, attempts);
        CoreLog.Warning(
            $"[{source}] Query failed; retry after {delay.TotalSeconds:F0}s",
            exception);
    }

    private static string BuildKey(string source, string queryKey)
        => $"{source.Trim()}|{queryKey.Trim()}";

    /// <summary>
    /// For example, HTTP 429 waits 15, 30 and 45 minutes, then at most 60. A 5xx status waits 5
    /// minutes per attempt, up to 30. Cancellation always waits 5. Any other error waits 2 minutes
    /// per attempt, capped at 15.
    /// </summary>
    private static TimeSpan ResolveDelay(Exception exception, int attempts)
    {
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests })
            return TimeSpan.FromMinutes(Math.Min(60, 15 * Math.Max(1, attempts)));

        if (exception is HttpRequestException { StatusCode: { } status } && (int)status >= 500)
            return TimeSpan.FromMinutes(Math.Min(30, 5 * Math.Max(1, attempts)));

        if (exception is TaskCanceledException or OperationCanceledException)
            return TimeSpan.FromMinutes(5);

        return TimeSpan.FromMinutes(Math.Min(15, 2 * Math.Max(1, attempts)));
    }

    private sealed record Failure(DateTime RetryAfterUtc, int Attempts);
}
