/*
 * Wraps one HttpClient that exchanges JSON with the server named in CloudConfig.Server, and it
 * accepts a TLS connection only when the leaf certificate's SHA-256 matches CloudConfig.PinSha256.
 * The handler shares a cookie jar that SaveSession and LoadSession write to and read from a file,
 * so a session can persist between runs. CheckCloudAsync belongs before other calls, since it may
 * replace the server and the pin that every later request uses. Responses come back as a status
 * code plus a parsed JsonElement, and chat replies stream as text deltas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLia
{
    public sealed class ApiClient : IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// The handler below uses this same container, so cookies set by responses are the ones
        /// SaveSession writes, and cookies restored by LoadSession go out with later requests.
        /// </summary>
        private readonly CookieContainer _cookies;

        public ApiClient()
        {
            _cookies = new CookieContainer();
            var handler = new HttpClientHandler
            {
                CookieContainer = _cookies,
                UseCookies = true,
                AllowAutoRedirect = true,
                ServerCertificateCustomValidationCallback = ValidateCert,
            };
            // The 90-second timeout applies to each request sent through this client, including
            // the config and check calls.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorleLia/7.2.0");
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            _http.DefaultRequestHeaders.Add("X-Client-Version", "7.2.0");
        }

        // Ghim SHA-256 thumbprint cua leaf certificate.
        private static bool ValidateCert(HttpRequestMessage req, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
        {
            // The errors argument is not consulted: the certificate is accepted only when the hex
            // SHA-256 of its raw DER bytes equals the pin, compared without regard to case, and
            // any exception while hashing rejects it.
            if (cert == null) return false;
            try
            {
                // BitConverter gives dash-separated pairs such as AB-CD-..., and removing the
                // dashes yields the 64-character form stored in PinSha256.
                var hash = BitConverter.ToString(SHA256.Create().ComputeHash(cert.RawData)).Replace("-", "");
                return string.Equals(hash, CloudConfig.PinSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // POST JSON va tra ve (HTTP status, noi dung JSON).
        public async Task<(int status, JsonElement body)> PostJsonAsync(string path, object payload, CancellationToken ct = default)
        {
            // A non-success status is returned, not thrown; only transport errors, timeouts and
            // cancellation propagate, and an empty or non-JSON body comes back with ValueKind
            // Undefined.
            string bodyJson = JsonSerializer.Serialize(payload);
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(CloudConfig.Server + path, content, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            return ((int)resp.StatusCode, Parse(text));
        }

        public void SaveSession(string? path)
        {
            if (path == null) return;
            try
            {
                // Only cookies that would be sent to the current Server are written, as name=value
                // pairs; cookies a=1 and b=2 give "a=1; b=2", and domain, path and expiry are not
                // kept.
                var uri = new Uri(CloudConfig.Server);
                var sb = new StringBuilder();
                foreach (Cookie c in _cookies.GetCookies(uri))
                    sb.Append(c.Name).Append('=').Append(c.Value).Append("; ");
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // Any I/O error is swallowed, so a failed save is silent.
                System.IO.File.WriteAllText(path, sb.ToString().TrimEnd(' ', ';'));
            }
            catch { }
        }

        public bool LoadSession(string? path)
        {
            if (path == null) return false;
            try
            {
                if (!System.IO.File.Exists(path)) return false;
                var line = System.IO.File.ReadAllText(path).Trim();
                if (line.Length == 0) return false;
                var uri = new Uri(CloudConfig.Server);
                // Splits on the same "; " separator SaveSession writes and cuts each pair at its
                // first '='; a pair with no name or no '=' is skipped, and a cookie the container
                // rejects is dropped on its own.
                foreach (var part in line.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0) try { _cookies.Add(uri, new Cookie(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim())); } catch { }
                }
                // Returns true once a non-empty file was read, even when no pair was added.
                return true;
            }
            catch { return false; }
        }

        // Xoa file session.
        public void ClearSession(string? path)
        {
            try { if (path != null && System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
        }

        public async Task<(int status, JsonElement body)> GetJsonAsync(string path, CancellationToken ct = default)
        {
            // Follows the same contract as PostJsonAsync: status plus parsed body, with no throw
            // on error codes.
            using var resp = await _http.GetAsync(CloudConfig.Server + path, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            return ((int)resp.StatusCode, Parse(text));
        }

        // Kiem tra + tai cau hinh tu xa + phat hien yeu cau cap nhat cuong buc.
        // configOk = goi config tu duoc server; status/message = ket qua kiem tra ung dung.
        public async Task<(bool configOk, string status, string message)> CheckCloudAsync(CancellationToken ct = default)
        {
            string status = "ok", message = "";
            bool configOk = false;
            try
            {
                // Config is fetched first because Apply may replace Server and PinSha256, so the
                // check request below goes to the new server under the new pin; a failure thrown
                // inside Apply leaves configOk false while fields already set stay changed.
                var (c, cfg) = await GetJsonAsync("/api/client/config", ct);
                if (c == 200) { CloudConfig.Apply(cfg); configOk = true; }
            }
            catch { }
            try
            {
                // If this request fails or returns no object, status stays "ok" and message empty;
                // a latest_version here overrides the one from the config.
                using var resp = await _http.GetAsync(CloudConfig.Server + "/api/client/check", ct);
                var r = Parse(await resp.Content.ReadAsStringAsync(ct));
                if (resp.StatusCode == HttpStatusCode.OK && r.ValueKind == JsonValueKind.Object)
                {
                    if (r.TryGetProperty("status", out var v) && v.ValueKind == JsonValueKind.String)
                        status = v.GetString()!;
                    if (r.TryGetProperty("message", out v) && v.ValueKind == JsonValueKind.String)
                        message = v.GetString()!;
                    if (r.TryGetProperty("latest_version", out v) && v.ValueKind == JsonValueKind.String)
                        CloudConfig.LatestVersion = v.GetString()!;
                }
            }
            catch { }
            return (configOk, status, message);
        }

        private static JsonElement Parse(string text)
        {
            // Whitespace or unparsable text yields default(JsonElement), whose ValueKind is
            // Undefined, so callers test ValueKind instead of catching.
            if (string.IsNullOrWhiteSpace(text)) return default;
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Clone copies the root out of the document, which is disposed when this method
                // returns.
                return doc.RootElement.Clone();
            }
            catch { return default; }
        }

        // ---- Stream chat SSE theo tung delta ----
        public async IAsyncEnumerable<string> ChatStreamAsync(object payload, [EnumeratorCancellation] CancellationToken ct = default)
        {
            string bodyJson = JsonSerializer.Serialize(payload);
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, CloudConfig.Server + "/api/chat/stream")
            {
                Content = content,
            };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as
            // the server writes it instead of being buffered whole.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // A non-200 answer becomes a single item, "[ERR]" followed by the body text, and the
            // sequence then ends; callers tell errors from text by that prefix.
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                yield return "[ERR]" + err;
                yield break;
            }
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);
            string? line;
            // ReadLineAsync is not given the token, so cancellation is noticed only after the next
            // line arrives.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                ct.ThrowIfCancellationRequested();
                // Only SSE data lines count; for the line data: {"delta":"Hi"} the text after the
                // five-character prefix is trimmed and yields "Hi".
                if (line.Length == 0 || !line.StartsWith("data:")) continue;
                var d = line.Substring(5).Trim();
                // [DONE] ends the sequence even if more lines follow.
                if (d == "[DONE]") break;
                var delta = ExtractDelta(d);
                if (delta == null) continue;
                yield return delta;
            }
        }

        /// <summary>
        /// Accepts a top-level string "delta" or a string at choices[0].delta.content; any other
        /// shape or invalid JSON gives null, which the caller skips.
        /// </summary>
        private static string? ExtractDelta(string d)
        {
            try
            {
                using var doc = JsonDocument.Parse(d);
                var r = doc.RootElement;
                if (r.TryGetProperty("delta", out var dl) && dl.ValueKind == JsonValueKind.String)
                    return dl.GetString();
                if (r.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array
                    && ch.GetArrayLength() > 0
                    && ch[0].TryGetProperty("delta", out var dl2)
                    && dl2.TryGetProperty("content", out var txt)
                    && txt.ValueKind == JsonValueKind.String)
                    return txt.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler it was built with.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
