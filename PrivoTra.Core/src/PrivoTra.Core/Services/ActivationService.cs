/*
 * Wraps the desktop app's calls to the licensing web API: activation, validation, deactivation,
 * trial status and consumption, entitlement status, remote config, and install, usage and download
 * reports. Each public method builds an anonymous payload carrying the machine ID, app version and
 * the normalized product and app codes. It sends the payload through the one shared HttpClient and
 * turns the reply into a result object or a boolean. Static state is shared by every instance: a
 * semaphore and last-call time keep most calls at least two seconds apart. A 429 counter and
 * deadline gate activation, validation and deactivation. v2 endpoints that answer 404 are retried
 * once on the matching v1 path.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

using System.Reflection;

namespace PrivoTra
{
    /// <summary>
    /// Handles online activation with the vendor's licensing API
    /// </summary>
    public class ActivationService
    {
        // Static HttpClient - reused across all instances for connection pooling
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Blank codes passed to the constructor fall back to these two defaults; every payload and
        /// the config query string carry the normalized pair.
        /// </summary>
        private const string DefaultProductCode = "main";
        private const string DefaultAppCode = "privotra-desktop";
        /// <summary>
        /// Either this code from the server or a matching phrase in its message makes
        /// NormalizeLicenseMessage return the fixed user-facing text below.
        /// </summary>
        private const string VersionBlockedCode = "version_not_allowed";
        private const string VersionBlockedMessage = "This license does not cover this app version. Please install an eligible older version or upgrade your license.";
        
        // Simple rate limiting: minimum time between API calls (2 seconds)
        private static DateTime _lastApiCallTime = DateTime.MinValue;
        /// <summary>
        /// One-slot semaphore around the spacing check. A caller holds it while it sleeps, so
        /// concurrent callers queue and each starts at least two seconds after the previous one
        /// stamped the time.
        /// </summary>
        private static readonly SemaphoreSlim _apiCallLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Applied only by calls that take the semaphore; install, usage and download reports
        /// bypass it and never move the last-call time.
        /// </summary>
        private static readonly TimeSpan _minApiCallInterval = TimeSpan.FromSeconds(2);
        
        // 429 backoff tracker: when server returns 429, wait before retrying
        private static DateTime _rateLimitBackoffUntil = DateTime.MinValue;
        /// <summary>
        /// Counts consecutive 429 replies seen by CallApiAsync and sets the backoff length; any
        /// other HTTP error or a success clears it.
        /// </summary>
        private static int _rateLimitRetryCount = 0;
        /// <summary>
        /// Guards both backoff fields and is held only for short reads and writes, never across an
        /// await.
        /// </summary>
        private static readonly object _backoffLock = new object();

        /// <summary>
        /// Keeps the first two characters of the local part and of the first domain label, so a
        /// local part 'user' logs as 'us***'. A one-character part becomes that character plus
        /// '***'. Labels after the first are kept as they are.
        /// </summary>
        private static string MaskEmailForLog(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return "(empty)";
            }

            int at = email.IndexOf('@');
            // An '@' that is missing (-1), first, or last leaves no usable local part or domain,
            // so the whole string is masked as a secret instead.
            if (at <= 0 || at >= email.Length - 1)
            {
                return MaskSecretForLog(email);
            }

            string local = email.Substring(0, at);
            string domain = email.Substring(at + 1);
            string localMasked = local.Length <= 2 ? local.Substring(0, 1) + "***" : local.Substring(0, 2) + "***";

            // Empty labels are dropped, so a domain made only of dots yields no parts and just
            // '@***' is shown after the masked local part.
            string[] domainParts = domain.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (domainParts.Length == 0)
            {
                return localMasked + "@***";
            }

            string firstPart = domainParts[0];
            string firstMasked = firstPart.Length <= 2 ? firstPart.Substring(0, 1) + "***" : firstPart.Substring(0, 2) + "***";
            if (domainParts.Length == 1)
            {
                return localMasked + "@" + firstMasked;
            }

            // Every label after the first is kept unmasked and rejoined with dots, so a
            // three-label domain keeps its last two labels in clear.
            string tld = string.Join('.', domainParts.Skip(1));
            return localMasked + "@" + firstMasked + "." + tld;
        }

        /// <summary>
        /// Strings of eight characters or fewer show only '****'. Longer ones keep four characters
        /// at each end, so a 20-character key logs as its first 4, '...', and its last 4.
        /// </summary>
        private static string MaskSecretForLog(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(empty)";
            }

            if (value.Length <= 8)
            {
                return "****";
            }

            return value.Substring(0, 4) + "..." + value.Substring(value.Length - 4);
        }

        /// <summary>
        /// A keep value below 1 is raised to 1. Values no longer than the kept length are returned
        /// whole with no ellipsis, so with the default an 8-character ID logs in full.
        /// </summary>
        private static string MaskIdPrefixForLog(string value, int keep = 8)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(empty)";
            }

            int safeKeep = Math.Max(1, keep);
            if (value.Length <= safeKeep)
            {
                return value;
            }

            return value.Substring(0, safeKeep) + "...";
        }

        /// <summary>
        /// The code is trimmed and lower-cased and the message is trimmed; null or blank inputs
        /// count as empty. A match on the version code, or on the phrase found case-insensitively
        /// anywhere in the message, returns the fixed version message. Otherwise the trimmed
        /// message comes back, which is empty for null input.
        /// </summary>
        public static string NormalizeLicenseMessage(string message, string? code = null)
        {
            string normalizedCode = string.IsNullOrWhiteSpace(code)
                ? string.Empty
                : code.Trim().ToLowerInvariant();
            string normalizedMessage = string.IsNullOrWhiteSpace(message)
                ? string.Empty
                : message.Trim();

            if (
                normalizedCode == VersionBlockedCode ||
                normalizedMessage.IndexOf("not permitted to run this app version", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return VersionBlockedMessage;
            }

            return normalizedMessage;
        }

        /// <summary>
        /// Produces one brace-wrapped key=value line; the doubled braces in the interpolated string
        /// print literal braces. Max devices is shown as at least 1, so 0 or a negative value logs
        /// as 1. A blank version cap logs as 'none'.
        /// </summary>
        public static string DescribeLicensePolicyForLog(EntitlementLicensePolicy? license)
        {
            if (license == null)
            {
                return "license_policy=unavailable";
            }

            string versionCap = string.IsNullOrWhiteSpace(license.VersionCap)
                ? "none"
                : license.VersionCap.Trim();
            return $"license_policy={{allow_updates={license.AllowUpdates}, max_devices={Math.Max(1, license.MaxDevices)}, allow_transfer={license.AllowTransfer}, version_cap={versionCap}}}";
        }
        
        // Static constructor to configure HttpClient once at app startup
        static ActivationService()
        {
            // Runs once, before the class is first used. If any header setup throws, the error is
            // logged and the client keeps the settings applied before the failure.
            try
            {
                // Uses the entry assembly's version, or the executing assembly's when there is no
                // entry assembly, and '1.1' when no version is present.
                string version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                    .GetName()
                    .Version?.ToString() ?? "1.1";
                string userAgent = $"PrivoTra/{version} (.NET)";

                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
                // Caps every request on the shared client at 30 seconds; the 10-second token
                // sources in the individual calls usually end requests sooner.
                _httpClient.Timeout = TimeSpan.FromSeconds(30);
                
                _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                _httpClient.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.9");
                
                // Connection: keep-alive for connection reuse
                _httpClient.DefaultRequestHeaders.Connection.ParseAdd("keep-alive");
                
                // No "Expect: 100-continue"
                _httpClient.DefaultRequestHeaders.ExpectContinue = false;
                
                CoreLog.Info($"[Activation] HttpClient initialized with enhanced headers. User-Agent: {userAgent}");
            }
            catch (Exception ex)
            {
                CoreLog.Error("[Activation] Failed to initialize HttpClient with enhanced headers", ex);
            }
        }

        // Activation endpoint
        private readonly string _activationApiUrl = "https://www.vendor.example/wp-json/vendor/v2/activate";
        
        // Deactivation/Unlink endpoint for machine transfer
        private readonly string _deactivationApiUrl = "https://www.vendor.example/wp-json/vendor/v2/deactivate";
        
        // Validation endpoint
        private readonly string _validationApiUrl = "https://www.vendor.example/wp-json/vendor/v2/validate";
        /// <summary>
        /// The trial endpoints are already v1 paths, and the trial calls post to them directly
        /// without the 404 fallback.
        /// </summary>
        private readonly string _trialStatusApiUrl = "https://www.vendor.example/wp-json/vendor/v1/trial/status";
        private readonly string _trialConsumeApiUrl = "https://www.vendor.example/wp-json/vendor/v1/trial/consume";
        
        // Install count endpoint (anonymous device tracking)
        private readonly string _installApiUrl = "https://www.vendor.example/wp-json/vendor/v1/install";
        
        // Server config endpoint for centralized remote config
        private readonly string _configApiUrl = "https://www.vendor.example/wp-json/vendor/v2/config";
        /// <summary>
        /// Default target for GetEntitlementStatusAsync; a non-blank override passed by the caller
        /// replaces it for that call.
        /// </summary>
        private readonly string _entitlementStatusApiUrl = "https://www.vendor.example/wp-json/vendor/v2/entitlement/status";
        /// <summary>
        /// Used by CheckDownloadAsync, which applies neither the two-second spacing nor the version
        /// fallback.
        /// </summary>
        private readonly string _downloadApiUrl = "https://www.vendor.example/wp-json/vendor/v1/download";
        
        private readonly string _productCode;
        private readonly string _appCode;

        /// <summary>
        /// Both codes are trimmed and lower-cased, so ' Main ' becomes 'main' and the server
        /// receives one spelling per code.
        /// </summary>
        public ActivationService(string productCode = DefaultProductCode, string appCode = DefaultAppCode)
        {
            _productCode = string.IsNullOrWhiteSpace(productCode)
                ? DefaultProductCode
                : productCode.Trim().ToLowerInvariant();
            _appCode = string.IsNullOrWhiteSpace(appCode)
                ? DefaultAppCode
                : appCode.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Gets machine ID from platform-specific stable fingerprint provider
        /// </summary>
        private string GetCurrentMachineId()
        {
            // Logs any failure to get the platform ID and uses the local fallback hash instead, so
            // payloads still carry an ID. Failures include no registered provider and a provider
            // that throws.
            try
            {
                var provider = PrivoTra.Core.CorePlatform.MachineFingerprint;
                if (provider == null)
                {
                    CoreLog.Error("[Activation] MachineFingerprint provider not set", null);
                    return BuildProcessIndependentFallbackId();
                }

                return provider.GetMachineId();
            }
            catch (Exception ex)
            {
                CoreLog.Error("[Activation] Failed to get Machine ID", ex);
                return BuildProcessIndependentFallbackId();
            }
        }

        /// <summary>
        /// Hashes the machine name, user name, roaming app-data path and a fixed tag with SHA-256
        /// and returns 64 lowercase hex characters. The result is the same in every process for
        /// that user on that machine, but differs between user accounts.
        /// </summary>
        private static string BuildProcessIndependentFallbackId()
        {
            string fallbackSeed = string.Join("|",
                Environment.MachineName,
                Environment.UserName,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "privotra");

            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(fallbackSeed))).ToLowerInvariant();
        }

        /// <summary>
        /// Validates activation key via API (async, non-blocking)
        /// </summary>
        public Task<ActivationResult> ActivateAsync(string email, string key)
        {
            // The ID is read synchronously before the request starts, and the email and key reach
            // the log only in masked form.
            string machineId = GetCurrentMachineId();
            CoreLog.Info($"Activation attempt: Email={MaskEmailForLog(email)}, Key={MaskSecretForLog(key)}, MachineID={MaskIdPrefixForLog(machineId)}");

            var data = new { 
                email = email, 
                license_key = key,
                machine_id = machineId,
                os = Environment.OSVersion.ToString(),
                product_code = _productCode,
                app_code = _appCode,
                app_version = GetAppVersion()
            };

            // Goes through CallApiAsync, so the 429 backoff, the two-second spacing and the
            // v2-to-v1 retry all apply.
            return CallApiAsync(_activationApiUrl, data);
        }
        
        /// <summary>
        /// Reports fresh install to backend for install count tracking (fire-and-forget)
        /// </summary>
        public async Task<bool> ReportInstallAsync()
        {
            try
            {
                // No spacing or backoff applies here; the report goes straight to the v1 install
                // endpoint.
                string machineId = GetCurrentMachineId();
                string os = Environment.OSVersion.ToString();
                string appVersion = GetAppVersion();
                
                var installReport = new
                {
                    machine_id = machineId,
                    os = os,
                    app_version = appVersion,
                    product_code = _productCode,
                    app_code = _appCode
                };
                
                var json = JsonConvert.SerializeObject(installReport);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // Fire-and-forget: non-critical analytics
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // The 10-second token cancels the post; a timeout surfaces as
                // TaskCanceledException and becomes false below.
                var response = await _httpClient.PostAsync(_installApiUrl, content, cts.Token);
                string responseJson = await response.Content.ReadAsStringAsync();
                // The body is parsed whatever the HTTP status. An empty body or a literal 'null'
                // gives null and counts as a failed report. Unparseable JSON throws and is caught
                // as false.
                var result = JsonConvert.DeserializeObject<InstallReportResult>(responseJson) ?? new InstallReportResult { Success = false };
                
                if (result.Success)
                {
                    CoreLog.Info($"Install reported: machineId={MaskIdPrefixForLog(machineId)}, os={os}, appVersion={appVersion}");
                }
                else
                {
                    CoreLog.Info($"Install report failed (server returned success=false)");
                }
                
                return result.Success;
            }
            catch (TaskCanceledException)
            {
                // Timeout is non-critical for install tracking
                return false;
            }
            catch (HttpRequestException)
            {
                // Network issue is non-critical
                return false;
            }
            catch
            {
                // Silently fail - this is non-critical telemetry
                return false;
            }
        }
        
        /// <summary>
        /// Gets current application version
        /// </summary>
        private static string GetAppVersion()
        {
            // Prefers the informational version because it can carry text beyond the numeric
            // version. Without it the numeric assembly version is used, and any reflection failure
            // returns an empty string.
            try
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (infoVersion != null && !string.IsNullOrWhiteSpace(infoVersion.InformationalVersion))
                {
                    return infoVersion.InformationalVersion;
                }

                return assembly.GetName().Version?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns null when the URL has no '/vendor/v2/' segment, so v1 and other URLs get no
        /// retry. Otherwise it swaps that segment case-insensitively and keeps the rest of the URL,
        /// including any query string.
        /// </summary>
        private static string? GetV1FallbackUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            if (!url.Contains("/vendor/v2/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return url.Replace("/vendor/v2/", "/vendor/v1/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a 404 triggers the retry; any other status, including 5xx, is returned at once. The
        /// retry builds new content because the first content has been sent and is disposed when
        /// the method ends. The 404 response is disposed before the second post. The caller takes
        /// whichever response is returned, and a 404 from v1 comes back unchanged.
        /// </summary>
        private async Task<HttpResponseMessage> PostWithVersionFallbackAsync(string url, string jsonPayload, CancellationToken cancellationToken)
        {
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content, cancellationToken);
            if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                return response;
            }

            var fallbackUrl = GetV1FallbackUrl(url);
            if (string.IsNullOrWhiteSpace(fallbackUrl))
            {
                return response;
            }

            CoreLog.Warning($"[API] Endpoint not found on v2, falling back to v1: {url} -> {fallbackUrl}");
            response.Dispose();

            using var fallbackContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            return await _httpClient.PostAsync(fallbackUrl, fallbackContent, cancellationToken);
        }

        /// <summary>
        /// Follows the same 404-only rule as the POST variant. The query string travels with the
        /// rewritten URL because only the path segment is replaced.
        /// </summary>
        private async Task<HttpResponseMessage> GetWithVersionFallbackAsync(string url, CancellationToken cancellationToken)
        {
            var response = await _httpClient.GetAsync(url, cancellationToken);
            if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                return response;
            }

            var fallbackUrl = GetV1FallbackUrl(url);
            if (string.IsNullOrWhiteSpace(fallbackUrl))
            {
                return response;
            }

            CoreLog.Warning($"[API] Endpoint not found on v2, falling back to v1: {url} -> {fallbackUrl}");
            response.Dispose();

            return await _httpClient.GetAsync(fallbackUrl, cancellationToken);
        }

        /// <summary>
        /// Fetches remote config from server
        /// </summary>
        public async Task<ServerConfig> GetServerConfigAsync()
        {
            // Waits for the shared two-second spacing but ignores the 429 backoff. An HTTP error,
            // an HTML page, a null body or an exception all return a ServerConfig with Success
            // false. In those cases callers get the property defaults, such as TrialLimit 9.
            try
            {
                // Rate limiting
                await _apiCallLock.WaitAsync();
                try
                {
                    // The delay runs while the semaphore is held, so a second caller waiting on it
                    // sees the new stamp and waits another full interval. For example, a call 0.5s
                    // after the last stamp sleeps 1.5s.
                    var timeSinceLastCall = DateTime.UtcNow - _lastApiCallTime;
                if (timeSinceLastCall < _minApiCallInterval)
                    {
                        var waitTime = _minApiCallInterval - timeSinceLastCall;
                        CoreLog.Info($"[API] Rate limiting: waiting {waitTime.TotalSeconds:F1}s before config API call");
                        await Task.Delay(waitTime);
                    }
                    // The stamp marks when this request starts, not when it ends.
                    _lastApiCallTime = DateTime.UtcNow;
                }
                finally
                {
                    _apiCallLock.Release();
                }

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Both codes are URL-escaped into the query string so the reply is the config for
                // this product and app.
                string configUrl = $"{_configApiUrl}?product_code={Uri.EscapeDataString(_productCode)}&app_code={Uri.EscapeDataString(_appCode)}";
                var response = await GetWithVersionFallbackAsync(configUrl, cts.Token);

                // DIAGNOSTIC: Log HTTP response status
                if (!response.IsSuccessStatusCode)
                {
                    CoreLog.Error($"[CONFIG] HTTP {(int)response.StatusCode} {response.ReasonPhrase} from {configUrl}");
                    var errorBody = await response.Content.ReadAsStringAsync();
                    // Math.Min keeps Substring in range for bodies shorter than 300 characters,
                    // including empty ones.
                    CoreLog.Error($"[CONFIG] Error response (first 300 chars): {errorBody.Substring(0, Math.Min(300, errorBody.Length))}");
                    return new ServerConfig();
                }

                string responseJson = await response.Content.ReadAsStringAsync();
                
                // DIAGNOSTIC: Check if response is HTML instead of JSON
                string contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                // A success status is rejected as HTML only when the content type lacks 'json' and
                // the body, once leading whitespace is trimmed, starts with '<'.
                if (!contentType.Contains("json") && responseJson.TrimStart().StartsWith("<"))
                {
                    CoreLog.Error($"[CONFIG] Received HTML instead of JSON (Content-Type: {contentType})");
                    CoreLog.Error($"[CONFIG] Response (first 300 chars): {responseJson.Substring(0, Math.Min(300, responseJson.Length))}");
                    return new ServerConfig { Success = false };
                }

                // A literal 'null' or empty body gives null, which is replaced by a default
                // instance whose Success is false.
                return JsonConvert.DeserializeObject<ServerConfig>(responseJson) ?? new ServerConfig();
            }
            catch (Exception ex)
            {
                CoreLog.Error("[CONFIG] Failed to fetch server config", ex);
                return new ServerConfig();
            }
        }

        public async Task<TrialStatusResult> GetTrialStatusAsync()
        {
            // Posts to the v1 trial status endpoint after the shared two-second spacing, without
            // the 429 backoff or the 404 fallback. LicenseApiResponse.ReadAsync parses the reply
            // and its message is normalized. Exceptions, including the 10-second timeout, go
            // through FromException.
            try
            {
                // Rate limiting - same logic as CallApiAsync
                await _apiCallLock.WaitAsync();
                try
                {
                    var timeSinceLastCall = DateTime.UtcNow - _lastApiCallTime;
                    if (timeSinceLastCall < _minApiCallInterval)
                    {
                        var waitTime = _minApiCallInterval - timeSinceLastCall;
                        CoreLog.Info($"[API] Rate limiting: waiting {waitTime.TotalSeconds:F1}s before trial status API call");
                        await Task.Delay(waitTime);
                    }
                    _lastApiCallTime = DateTime.UtcNow;
                }
                finally
                {
                    _apiCallLock.Release();
                }

                var machineId = GetCurrentMachineId();
                var appVersion = GetAppVersion();
                var payload = new
                {
                    machine_id = machineId,
                    app_version = appVersion,
                    product_code = _productCode,
                    app_code = _appCode
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.PostAsync(_trialStatusApiUrl, content, cts.Token);
                var result = await LicenseApiResponse.ReadAsync<TrialStatusResult>(response);
                result.Message = NormalizeLicenseMessage(result.Message, result.Code);
                return result;
            }
            catch (Exception ex)
            {
                CoreLog.Error("[Trial] Status request failed", ex);
                return LicenseApiResponse.FromException<TrialStatusResult>(ex);
            }
        }

        public async Task<TrialConsumeResult> ConsumeTrialAsync(
            bool recognized = false,
            string? source = null,
            int? durationSeconds = null,
            string? sourceApp = null,
            string? requestId = null)
        {
            // Follows the same flow as the status call, against the consume endpoint. Optional
            // arguments left null are still sent as JSON nulls under Newtonsoft's default
            // settings, so the server sees every key.
            try
            {
                // Rate limiting - same logic as CallApiAsync
                await _apiCallLock.WaitAsync();
                try
                {
                    var timeSinceLastCall = DateTime.UtcNow - _lastApiCallTime;
                    if (timeSinceLastCall < _minApiCallInterval)
                    {
                        var waitTime = _minApiCallInterval - timeSinceLastCall;
                        CoreLog.Info($"[API] Rate limiting: waiting {waitTime.TotalSeconds:F1}s before trial consume API call");
                        await Task.Delay(waitTime);
                    }
                    _lastApiCallTime = DateTime.UtcNow;
                }
                finally
                {
                    _apiCallLock.Release();
                }

                var machineId = GetCurrentMachineId();
                var appVersion = GetAppVersion();
                var payload = new
                {
                    machine_id = machineId,
                    app_version = appVersion,
                    recognized = recognized,
                    request_id = requestId,
                    source = source,
                    duration_seconds = durationSeconds,
                    source_app = sourceApp,
                    product_code = _productCode,
                    app_code = _appCode
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.PostAsync(_trialConsumeApiUrl, content, cts.Token);
                var result = await LicenseApiResponse.ReadAsync<TrialConsumeResult>(response);
                result.Message = NormalizeLicenseMessage(result.Message, result.Code);
                return result;
            }
            catch (Exception ex)
            {
                CoreLog.Error("[Trial] Consumption request failed", ex);
                return LicenseApiResponse.FromException<TrialConsumeResult>(ex);
            }
        }
        
        /// <summary>
        /// Reports daily usage stats to backend server (fire-and-forget)
        /// </summary>
        public async Task<bool> ReportUsageStatsAsync(
            string licenseKey,
            int recordings,
            int recognized,
            int spotify,
            int browser,
            int otherApp,
            int totalDurationSeconds,
            double sessionHours)
        {
            // Posts to a fixed v1 daily-stats URL with no spacing and no fallback. Success depends
            // only on the HTTP status; the body is never read. Any exception, including the
            // 10-second timeout, is logged as a warning and returns false.
            try
            {
                var machineId = GetCurrentMachineId();
                var appVersion = GetAppVersion();
                
                var payload = new
                {
                    machine_id = machineId,
                    license_key = licenseKey,
                    product_code = _productCode,
                    app_code = _appCode,
                    app_version = appVersion,
                    recordings = recordings,
                    recognized = recognized,
                    spotify = spotify,
                    browser = browser,
                    other_app = otherApp,
                    total_duration_seconds = totalDurationSeconds,
                    session_hours = sessionHours
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.PostAsync("https://www.vendor.example/wp-json/vendor/v1/stats/daily", content, cts.Token);
                
                if (response.IsSuccessStatusCode)
                {
                    CoreLog.Info($"[Stats] Usage stats reported: {recordings} recordings, {recognized} recognized");
                    return true;
                }
                else
                {
                    CoreLog.Warning($"[Stats] Failed to report usage stats: HTTP {(int)response.StatusCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                CoreLog.Warning($"[Stats] Failed to report usage stats: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the two-second spacing but not the 429 backoff. A non-blank endpointOverride is
        /// trimmed and replaces the default URL. It still gets the v2-to-v1 retry when it contains
        /// the v2 segment.
        /// </summary>
        public async Task<EntitlementStatusResult> GetEntitlementStatusAsync(string? endpointOverride = null)
        {
            try
            {
                await _apiCallLock.WaitAsync();
                try
                {
                    var timeSinceLastCall = DateTime.UtcNow - _lastApiCallTime;
                    if (timeSinceLastCall < _minApiCallInterval)
                    {
                        var waitTime = _minApiCallInterval - timeSinceLastCall;
                        CoreLog.Info($"[API] Rate limiting: waiting {waitTime.TotalSeconds:F1}s before entitlement status API call");
                        await Task.Delay(waitTime);
                    }
                    _lastApiCallTime = DateTime.UtcNow;
                }
                finally
                {
                    _apiCallLock.Release();
                }

                var machineId = GetCurrentMachineId();
                var appVersion = GetAppVersion();
                var payload = new
                {
                    machine_id = machineId,
                    app_version = appVersion,
                    product_code = _productCode,
                    app_code = _appCode
                };

                string url = string.IsNullOrWhiteSpace(endpointOverride)
                    ? _entitlementStatusApiUrl
                    : endpointOverride.Trim();

                string json = JsonConvert.SerializeObject(payload);
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await PostWithVersionFallbackAsync(url, json, cts.Token);
                var result = await LicenseApiResponse.ReadAsync<EntitlementStatusResult>(response);
                result.Message = NormalizeLicenseMessage(result.Message, result.Code);

                // State is normalized so callers compare one spelling: null or blank becomes
                // empty, and ' Active ' becomes 'active'.
                if (string.IsNullOrWhiteSpace(result.State))
                {
                    result.State = string.Empty;
                }
                else
                {
                    result.State = result.State.Trim().ToLowerInvariant();
                }

                CoreLog.Info($"[Entitlement] state={result.State}, success={result.Success}, message='{result.Message}', {ActivationService.DescribeLicensePolicyForLog(result.License)}");
                return result;
            }
            catch (Exception ex)
            {
                CoreLog.Error("[Entitlement] Failed to query entitlement status", ex);
                return LicenseApiResponse.FromException<EntitlementStatusResult>(ex);
            }
        }

        /// <summary>
        /// Returns true exactly when the result from CheckDownloadAsync has Success set.
        /// </summary>
        public async Task<bool> ReportDownloadAsync(string url, string source = "app_download")
            => (await CheckDownloadAsync(url, source)).Success;

        /// <summary>
        /// Applies no spacing, no backoff and no logging. A null URL becomes empty, a blank source
        /// becomes 'app_download', and a null license key or target version becomes an empty
        /// string.
        /// </summary>
        public async Task<ActivationResult> CheckDownloadAsync(
            string url,
            string? source,
            string? licenseKey = null,
            string? targetVersion = null)
        {
            try
            {
                var payload = new
                {
                    machine_id = GetCurrentMachineId(),
                    url = url ?? string.Empty,
                    source = string.IsNullOrWhiteSpace(source) ? "app_download" : source!,
                    os = Environment.OSVersion.ToString(),
                    app_version = GetAppVersion(),
                    license_key = licenseKey ?? string.Empty,
                    target_version = targetVersion ?? string.Empty,
                    product_code = _productCode,
                    app_code = _appCode
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // The response is disposed once ReadDownloadAsync has finished reading it.
                using var response = await _httpClient.PostAsync(_downloadApiUrl, content, cts.Token);
                return await LicenseApiResponse.ReadDownloadAsync(response);
            }
            catch (Exception ex)
            {
                // Unlike the other calls, this method does not log the exception before turning it
                // into a result.
                return LicenseApiResponse.FromException<ActivationResult>(ex);
            }
        }

        /// <summary>
        /// Validates license key without consuming activation (async, non-blocking)
        /// </summary>
        public Task<ActivationResult> ValidateLicenseAsync(string key)
        {
            // Shares CallApiAsync with activation and deactivation, so a 429 from any of the three
            // also holds back this call until the shared deadline passes.
            string machineId = GetCurrentMachineId();
            CoreLog.Info($"Validation attempt: Key={MaskSecretForLog(key)}, MachineID={MaskIdPrefixForLog(machineId)}");

            var data = new { 
                license_key = key,
                machine_id = machineId,
                product_code = _productCode,
                app_code = _appCode,
                app_version = GetAppVersion()
            };

            return CallApiAsync(_validationApiUrl, data);
        }

        /// <summary>
        /// Deactivates/unlinks license from current machine (async, non-blocking)
        /// </summary>
        public Task<ActivationResult> DeactivateLicenseAsync(string key)
        {
            // Sends the same fields as validation; only the endpoint differs.
            string machineId = GetCurrentMachineId();
            CoreLog.Info($"Deactivation attempt: Key={MaskSecretForLog(key)}, MachineID={MaskIdPrefixForLog(machineId)}");

            var data = new { 
                license_key = key,
                machine_id = machineId,
                product_code = _productCode,
                app_code = _appCode,
                app_version = GetAppVersion()
            };

            return CallApiAsync(_deactivationApiUrl, data);
        }

        /// <summary>
        /// Generic API caller with enhanced error logging and rate limit protection
        /// </summary>
        private async Task<ActivationResult> CallApiAsync(string url, object payload)
        {
            // Runs its steps in a fixed order. It refuses at once while a 429 backoff is active,
            // waits for the shared two-second spacing, posts with the v2-to-v1 fallback, then
            // reads the result. A refused call sends no request and does not move the last-call
            // time.
            try
            {
                // Check if we're in 429 backoff period
                lock (_backoffLock)
                {
                    // The remaining time is printed with no decimals, so 9.6 seconds shows as 10.
                    if (DateTime.UtcNow < _rateLimitBackoffUntil)
                    {
                        var remainingBackoff = _rateLimitBackoffUntil - DateTime.UtcNow;
                        CoreLog.Info($"[API] In 429 backoff period, {remainingBackoff.TotalSeconds:F0}s remaining");
                        return new ActivationResult { 
                            Success = false, 
                            Code = "rate_limited", 
                            Message = $"Server is busy. Please wait {remainingBackoff.TotalSeconds:F0} seconds and try again."
                        };
                    }
                }
                
                // Simple rate limiting: ensure minimum interval between API calls
                await _apiCallLock.WaitAsync();
                try
                {
                    var timeSinceLastCall = DateTime.UtcNow - _lastApiCallTime;
                    if (timeSinceLastCall < _minApiCallInterval)
                    {
                        var waitTime = _minApiCallInterval - timeSinceLastCall;
                        CoreLog.Info($"[API] Rate limiting: waiting {waitTime.TotalSeconds:F1}s before API call");
                        await Task.Delay(waitTime);
                    }
                    _lastApiCallTime = DateTime.UtcNow;
                }
                finally
                {
                    _apiCallLock.Release();
                }
                
                var json = JsonConvert.SerializeObject(payload);

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await PostWithVersionFallbackAsync(url, json, cts.Token);
                
                // Non-success statuses never reach LicenseApiResponse. They become code
                // 'rate_limited' for 429 and 'service_unavailable' for any other status.
                if (!response.IsSuccessStatusCode)
                {
                    // DIAGNOSTIC: Log HTTP status and error details
                    CoreLog.Error($"API call failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase} from {url}");
                    var errorContent = await response.Content.ReadAsStringAsync();
                    CoreLog.Error($"Error response (first 500 chars): {errorContent.Substring(0, Math.Min(500, errorContent.Length))}");
                    
                    // Handle 429 with exponential backoff
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        lock (_backoffLock)
                        {
                            // The backoff is ten seconds times 2 to the power of count minus one;
                            // the fourth consecutive 429 gives 10 × 8 = 80 seconds. Math.Min caps
                            // the result at 300.
                            _rateLimitRetryCount++;
                            // Exponential backoff: 10s, 20s, 40s, 80s, 160s, 300s (max 5 min)
                            int backoffSeconds = Math.Min(300, 10 * (int)Math.Pow(2, _rateLimitRetryCount - 1));
                            // The deadline is counted from now, so each 429 replaces the previous
                            // deadline rather than adding to it.
                            _rateLimitBackoffUntil = DateTime.UtcNow.AddSeconds(backoffSeconds);
                            CoreLog.Info($"[API] 429 detected. Backoff for {backoffSeconds}s (retry #{_rateLimitRetryCount})");
                        }
                    }
                    else
                    {
                        // Reset counter on other errors
                        lock (_backoffLock)
                        {
                            // Clearing only the count means the next 429 starts again at the
                            // 10-second step.
                            _rateLimitRetryCount = 0;
                        }
                    }

                    string errorMsg = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                        ? "Too many activation requests. The system will automatically retry in a few seconds. Please be patient."
                        : $"Server error: HTTP {(int)response.StatusCode}. Please try again later.";
                    
                    return new ActivationResult {
                        Success = false,
                        Code = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "rate_limited" : "service_unavailable",
                        Message = errorMsg
                    };
                }

                // Reset backoff on successful response
                lock (_backoffLock)
                {
                    // A success status clears both fields before the body is parsed, even when the
                    // body then reports a license failure.
                    _rateLimitRetryCount = 0;
                    _rateLimitBackoffUntil = DateTime.MinValue;
                }

                var result = await LicenseApiResponse.ReadAsync<ActivationResult>(response);
                result.Message = NormalizeLicenseMessage(result.Message, result.Code);
                CoreLog.Info($"Server response from {url}: code={result.Code}, {result.Message}");
                return result;
            }
            catch (Exception ex)
            {
                // Timeouts and network errors land here and leave the backoff state unchanged.
                CoreLog.Error("API call failed (Unknown Error)", ex);
                return LicenseApiResponse.FromException<ActivationResult>(ex);
            }
        }
        
        /// <summary>
        /// Response model for install report
        /// </summary>
        private class InstallReportResult
        {
            /// <summary>
            /// Only the success flag is read from the install reply; any other fields are ignored.
            /// </summary>
            [JsonProperty("success")]
            public bool Success { get; set; }
        }
        
        /// <summary>
        /// Remote config from server
        /// </summary>
        public class ServerConfig
        {
            /// <summary>
            /// Stays false when the key is absent or when GetServerConfigAsync fell back to a
            /// default instance, so it tells a real config from the defaults.
            /// </summary>
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("product_code")]
            public string ProductCode { get; set; } = string.Empty;

            [JsonProperty("app_code")]
            public string AppCode { get; set; } = string.Empty;

            [JsonProperty("product_name")]
            public string ProductName { get; set; } = string.Empty;

            [JsonProperty("purchase_url")]
            public string PurchaseUrl { get; set; } = string.Empty;

            [JsonProperty("upsell_price_current")]
            public decimal? UpsellPriceCurrent { get; set; }

            [JsonProperty("upsell_price_original")]
            public decimal? UpsellPriceOriginal { get; set; }

            [JsonProperty("upsell_price_currency")]
            public string UpsellPriceCurrency { get; set; } = string.Empty;

            [JsonProperty("upsell_cta_text")]
            public string UpsellCtaText { get; set; } = string.Empty;

            /// <summary>
            /// Stays 9 when the server omits the field or the fetch fails.
            /// </summary>
            [JsonProperty("trial_limit")]
            public int TrialLimit { get; set; } = 9;

            [JsonProperty("support_url")]
            public string SupportUrl { get; set; } = string.Empty;

            [JsonProperty("user_guide_url")]
            public string UserGuideUrl { get; set; } = string.Empty;

            [JsonProperty("entitlement_status_endpoint")]
            public string EntitlementStatusEndpoint { get; set; } = string.Empty;

            /// <summary>
            /// Nullable, so an omitted value stays null and can be told apart from an explicit
            /// zero.
            /// </summary>
            [JsonProperty("offline_grace_hours")]
            public int? OfflineGraceHours { get; set; }

            [JsonProperty("revalidate_days")]
            public int? RevalidateDays { get; set; }

            // Tunable API constants
            [JsonProperty("api_rate_limit_seconds")]
            public int? ApiRateLimitSeconds { get; set; }

            /// <summary>
            /// These tunables are only carried here. The spacing, timeouts and backoff in
            /// ActivationService use its own fixed constants.
            /// </summary>
            [JsonProperty("api_timeout_seconds")]
            public int? ApiTimeoutSeconds { get; set; }

            [JsonProperty("rate_limit_initial_backoff_seconds")]
            public int? RateLimitInitialBackoffSeconds { get; set; }

            [JsonProperty("rate_limit_max_backoff_seconds")]
            public int? RateLimitMaxBackoffSeconds { get; set; }

            // ACR Cloud cache tuning
            [JsonProperty("acr_key_cache_hours")]
            public int? AcrKeyCacheHours { get; set; }

            /// <summary>
            /// Nullable like the other tunables, so a missing key stays null rather than zero.
            /// </summary>
            [JsonProperty("acr_429_cooldown_minutes")]
            public int? Acr429CooldownMinutes { get; set; }
        }
    }
}
