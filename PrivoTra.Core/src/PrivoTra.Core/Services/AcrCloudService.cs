/*
 * Sends an audio file to the ACRCloud identify endpoint and maps the first match into an
 * AcrRecognitionResult. RecognizeAsync signs the request fields with HMAC-SHA1, posts the file as
 * multipart form data through one HttpClient shared by all instances, and deserializes the reply
 * into the private response classes. When the match has no album cover, a second signed GET to the
 * track metadata endpoint looks for one. File read, network and parse failures are logged and
 * reported through the result's Success and error fields instead of propagating.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PrivoTra
{
    /// <summary>
    /// Filled in by RecognizeAsync. Title, Artist and Album keep their default text unless a match
    /// supplies a value. The two JsonIgnore properties are left out when this object is serialized
    /// with Newtonsoft.Json.
    /// </summary>
    public class AcrRecognitionResult
    {
        [JsonIgnore]
        public CoverReplacementEvidence? CoverReplacement { get; set; }

        [JsonIgnore]
        public string? PlayerCoverAlbum { get; set; }

        public string Title { get; set; } = "未知曲目";
        public string Artist { get; set; } = "未知艺术家";
        public string Album { get; set; } = "未知专辑";
        public string AlbumArtist { get; set; } = "";
        public int? TrackNumber { get; set; }
        public int? DiscNumber { get; set; }
        public string AcrCoverUrl { get; set; } = "";
        public string CoverSource { get; set; } = "";
        public string Year { get; set; } = "";
        public string Genre { get; set; } = "";
        public string[] Artists { get; set; } = System.Array.Empty<string>();
        public string YearSource { get; set; } = "";
        public string GenreSource { get; set; } = "";
        public string ArtistsSource { get; set; } = "";
        public string TrackNumberSource { get; set; } = "";
        public string DiscNumberSource { get; set; } = "";
        public string Source { get; set; } = "";
        /// <summary>
        /// True only when the service answered with status code 0 and at least one match. If the
        /// file can't be read, it stays false and every error field stays null.
        /// </summary>
        public bool Success { get; set; }
        public int? HttpStatusCode { get; set; }
        public int? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class AcrCloudService
    {
        private readonly string _host;
        private readonly string _accessKey;
        private readonly string _accessSecret;
        /// <summary>
        /// Static, so every service instance shares one client and its connections.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Headers and Timeout must be set before the first request goes out, and a static
        /// constructor runs before any instance can send one.
        /// </summary>
        static AcrCloudService()
        {
            _httpClient = new HttpClient();
            try
            {
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoTra/1.0 (Windows)");
                _httpClient.Timeout = TimeSpan.FromSeconds(20);
            }
            catch (System.Exception ex) { CoreLog.Warning("[ACR] Failed to initialize HttpClient headers", ex); }
        }

        public AcrCloudService(string host, string accessKey, string accessSecret)
        {
            _host = host.StartsWith("http") ? new Uri(host).Host : host;
            _accessKey = accessKey;
            _accessSecret = accessSecret;
        }

        /// <summary>
        /// Returns a result in every handled case, so callers should check Success, HttpStatusCode
        /// and ErrorCode rather than catch exceptions.
        /// </summary>
        public async Task<AcrRecognitionResult> RecognizeAsync(string mp3FilePath)
        {
            var result = new AcrRecognitionResult();
            string httpMethod = "POST";
            string requestUri = "/v1/identify";
            string dataType = "audio";
            string signatureVersion = "1";
            // The same timestamp string goes into both the signed text and the form field. If the
            // two differ, the signature would not match the request.
            string timestamp = GetUnixTimestamp();

            // Fields are joined by newlines in a fixed order, giving POST, /v1/identify, the key,
            // audio, 1 and the timestamp on six lines.
            string stringToSign = $"{httpMethod}\n{requestUri}\n{_accessKey}\n{dataType}\n{signatureVersion}\n{timestamp}";
            string signature = CreateSignature(stringToSign, _accessSecret);

            byte[] mp3Data;
            try
            {
                mp3Data = await File.ReadAllBytesAsync(mp3FilePath);
            }
            catch (System.Exception ex)
            {
                CoreLog.Error($"A read file failed: {mp3FilePath}", ex);
                return result;
            }

            string url = $"https://{_host}{requestUri}";

            using var content = new MultipartFormDataContent();
            // The byte count is sent as text next to the sample itself.
            content.Add(new StringContent(mp3Data.Length.ToString()), "sample_bytes");
            var sampleContent = new ByteArrayContent(mp3Data);
            var extension = Path.GetExtension(mp3FilePath)?.ToLowerInvariant() ?? ".mp3";
            // The extension is lowercased first, so ".WAV" also maps to audio/wav. A file with no
            // extension gets an empty string here and falls through to audio/mpeg.
            var sampleMediaType = extension == ".wav" || extension == ".wave" ? "audio/wav" : "audio/mpeg";
            sampleContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(sampleMediaType);
            content.Add(sampleContent, "sample", Path.GetFileName(mp3FilePath));
            content.Add(new StringContent(_accessKey), "access_key");
            content.Add(new StringContent(timestamp), "timestamp");
            content.Add(new StringContent(signature), "signature");
            content.Add(new StringContent(dataType), "data_type");
            content.Add(new StringContent(signatureVersion), "signature_version");

            try
            {
                // A non-success HTTP status does not throw here. The body is still parsed, and the
                // status is recorded either way.
                var response = await _httpClient.PostAsync(url, content);
                string responseBody = await response.Content.ReadAsStringAsync();

                CoreLog.Info($"ACR HTTP {(int)response.StatusCode} for {requestUri}");
                result.HttpStatusCode = (int)response.StatusCode;

                // A body that is not JSON throws and lands in the catch below, leaving ErrorCode
                // null but HttpStatusCode already set. An empty body yields null and takes the
                // else branch.
                var acrResult = JsonConvert.DeserializeObject<ACRCloudResponse>(responseBody);
                if (acrResult?.status?.code == 0 && acrResult.metadata?.music?.Length > 0)
                {
                    // Only the first match is used; any further candidates are ignored.
                    var music = acrResult.metadata.music[0];
                    result.Success = true;
                    result.Source = "ACRCloud";
                    result.Title = music.title ?? "未知曲目";
                    result.Album = music.album?.name ?? "未知专辑";
                    if (music.artists != null && music.artists.Length > 0)
                    {
                        // Artist stays at its default when the match lists no artists.
                        result.Artists = ArtistMetadata.Normalize(music.artists.Select(artist => artist.name));
                        result.Artist = ArtistMetadata.ToDisplayText(result.Artists);
                    }

                    // Year is the first four characters of the release date. A shorter value
                    // leaves Year empty.
                    if (!string.IsNullOrEmpty(music.release_date) && music.release_date.Length >= 4)
                    {
                        result.Year = music.release_date.Substring(0, 4);
                    }

                    if (music.genres != null && music.genres.Length > 0)
                    {
                        result.Genre = music.genres[0].name ?? "";
                    }

                    if (!string.IsNullOrEmpty(music.album?.cover))
                    {
                        result.AcrCoverUrl = music.album.cover;
                    }

                    // The fallback runs only when the identify reply had no cover and does carry
                    // an acrid. Any failure in the fallback returns an empty string, so Success
                    // stays true.
                    if (string.IsNullOrEmpty(result.AcrCoverUrl) && !string.IsNullOrEmpty(music.acrid))
                    {
                        string externalCover = await FetchExternalMetadataAsync(music.acrid);
                        if (!string.IsNullOrEmpty(externalCover))
                        {
                            result.AcrCoverUrl = externalCover;
                        }
                    }

                    CoreLog.Info($"ACR success: {result.Title} - {result.Artist}");
                }
                else
                {
                    // -1 with "unknown" means the reply had no status object at all.
                    int code = acrResult?.status?.code ?? -1;
                    string msg = acrResult?.status?.msg ?? "unknown";
                    CoreLog.Info($"ACR status code={code} msg={msg}");
                    result.Success = false;
                    result.ErrorCode = code;
                    result.ErrorMessage = msg;
                }
            }
            catch (System.Exception ex)
            {
                CoreLog.Error("A identify failed", ex);
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the album cover URL of the first metadata match, or an empty string on any miss
        /// or exception.
        /// </summary>
        private async Task<string> FetchExternalMetadataAsync(string acrid)
        {
            try
            {
                string requestUri = "/v1/metadata/tracks/" + acrid;
                string httpMethod = "GET";
                string signatureVersion = "1";
                string timestamp = GetUnixTimestamp();

                // Unlike the identify request, this signed text has no data-type line, giving five
                // newline-separated fields.
                string stringToSign = $"{httpMethod}\n{requestUri}\n{_accessKey}\n{signatureVersion}\n{timestamp}";
                string signature = CreateSignature(stringToSign, _accessSecret);

                // The signature is escaped because its Base64 text can contain '+', '/' and '=',
                // which carry meaning in a query string.
                string url = $"https://{_host}{requestUri}?access_key={_accessKey}&signature_version={signatureVersion}&signature={Uri.EscapeDataString(signature)}&timestamp={timestamp}";
                var response = await _httpClient.GetAsync(url);
                var responseBody = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ACRCloudResponse>(responseBody);

                if (result?.metadata?.music?.Length > 0)
                {
                    var music = result.metadata.music[0];
                    if (!string.IsNullOrEmpty(music.album?.cover))
                    {
                        return music.album.cover;
                    }
                }
            }
            catch (System.Exception ex) { 
                CoreLog.Warning("[ACR] Failed to get album cover from recognition result", ex); 
            }
            return "";
        }

        /// <summary>
        /// Keys HMAC-SHA1 with the UTF-8 bytes of the secret and returns the 20-byte digest as
        /// Base64, which is 28 characters.
        /// </summary>
        private string CreateSignature(string stringToSign, string accessSecret)
        {
            using var hmac = new HMACSHA1(System.Text.Encoding.UTF8.GetBytes(accessSecret));
            var hashBytes = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(stringToSign));
            return Convert.ToBase64String(hashBytes);
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, with the fraction cut off by the cast, so
        /// 90.9 seconds becomes "90".
        /// </summary>
        private string GetUnixTimestamp() => ((long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString();

        #region Response Classes
        /// <summary>
        /// Property initializers give defaults when a field is absent, but an explicit JSON null
        /// still overrides them. This is why the callers above check for null.
        /// </summary>
        class ACRCloudResponse { [JsonProperty("status")] public Status status { get; set; } = new(); [JsonProperty("metadata")] public Metadata metadata { get; set; } = new(); }
        class Status { [JsonProperty("code")] public int code { get; set; } [JsonProperty("msg")] public string msg { get; set; } = ""; }
        class Metadata { [JsonProperty("music")] public Music[] music { get; set; } = System.Array.Empty<Music>(); }
        class Music
        {
            [JsonProperty("acrid")] public string acrid { get; set; } = "";
            [JsonProperty("title")] public string title { get; set; } = "";
            [JsonProperty("album")] public Album album { get; set; } = new();
            [JsonProperty("artists")] public Artist[] artists { get; set; } = System.Array.Empty<Artist>();
            [JsonProperty("release_date")] public string release_date { get; set; } = "";
            [JsonProperty("genres")] public Genre[] genres { get; set; } = System.Array.Empty<Genre>();
        }
        class Album { [JsonProperty("name")] public string name { get; set; } = ""; [JsonProperty("cover")] public string cover { get; set; } = ""; }
        class Artist { [JsonProperty("name")] public string name { get; set; } = ""; }
        class Genre { [JsonProperty("name")] public string name { get; set; } = ""; }
        #endregion
    }
}
