/*
 * Talks to the license server over HTTPS by posting JSON with a fresh nonce to the validate or
 * start-trial endpoint, then turns the reply into a LicenseResponse or an error string. The
 * constructor fixes the endpoint URLs, the optional certificate pin and the default proxy
 * settings. Each call builds a new handler, with proxy and pinning applied, and a new HttpClient,
 * so requests share no connection state. Success needs a 2xx status and a payload whose nonce
 * echoes the one sent; the signature is copied into the result but not checked here.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Extensions.Configuration;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Handles license validation with the server
    /// </summary>
    public class LicenseService
    {
        private readonly string _apiUrl;
        private readonly string _startTrialApiUrl;
        private readonly string _apiHost;
        /// <summary>
        /// Lowercase 64-character hex of the expected certificate's SHA-256, or null when the
        /// configured value is absent or not 64 hex characters long, which turns pinning off.
        /// </summary>
        private readonly string _certPinSha256;
        private readonly bool _useCertPinning;
        /// <summary>
        /// Used when a call passes no proxy settings.
        /// </summary>
        private readonly LicenseProxySettings _defaultProxySettings;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public LicenseService(IConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            // Settings saved through LicenseProxySettingsStorage win; the License: configuration
            // keys are read only when Load returns null.
            _defaultProxySettings = LicenseProxySettingsStorage.Load() ?? ReadProxySettings(config);
            _certPinSha256 = NormalizeSha256Hex(config["License:CertPinSha256"]);
            _useCertPinning = !string.IsNullOrWhiteSpace(_certPinSha256);

            // ServicePointManager settings are static, so they also restrict other
            // ServicePointManager-based requests in this process to TLS 1.2 and disable Expect-100
            // for them.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;


            _apiUrl = config["License:ProductionApi"];
            if (string.IsNullOrWhiteSpace(_apiUrl))
            {
                throw new InvalidOperationException(
                    "License API URL is not configured. Set License:DebugApi or License:ProductionApi in appsettings.json.");
            }
            // For example, ".../api/validate" becomes ".../api/start-trial"; see BuildEndpointUrl.
            _startTrialApiUrl = BuildEndpointUrl(_apiUrl, "start-trial");
            // A malformed URL throws UriFormatException here, before the HTTPS check below runs.
            _apiHost = new Uri(_apiUrl).Host;
            if (!_apiUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "License API URL must use HTTPS in Release builds. Update License:ProductionApi in appsettings.json.");
            }

            try
            {
                // Per-endpoint tuning: turning off Expect-100 and Nagle removes a round trip and
                // small-packet delays; failure is ignored because requests work without it.
                var sp = System.Net.ServicePointManager.FindServicePoint(new Uri(_apiUrl));
                if (sp != null) { sp.Expect100Continue = false; sp.UseNagleAlgorithm = false; }
            }
            catch { }
        }

        /// <summary>
        /// Any ProxyMode other than "custom" means System; a non-numeric or out-of-range port
        /// leaves Port unchanged, and an exception returns whatever was filled in so far.
        /// </summary>
        public static LicenseProxySettings ReadProxySettings(IConfiguration config)
        {
            var s = new LicenseProxySettings();
            try
            {
                var mode = (config["License:ProxyMode"] ?? "system").Trim().ToLowerInvariant();
                s.Mode = (mode == "custom") ? LicenseProxyMode.Custom : LicenseProxyMode.System;
                s.Host = config["License:ProxyHost"] ?? string.Empty;
                if (int.TryParse(config["License:ProxyPort"], out var port) && port > 0 && port <= 65535)
                    s.Port = port;
                if (bool.TryParse(config["License:ProxyAuthRequired"], out var authRequired))
                    s.AuthenticationRequired = authRequired;
                if (bool.TryParse(config["License:ProxyUseDefaultCredentials"], out var useDefaultCreds))
                    s.UseDefaultCredentials = useDefaultCreds;
                s.Username = config["License:ProxyUsername"] ?? string.Empty;
                s.Password = config["License:ProxyPassword"] ?? string.Empty;
            }
            catch
            {
            }

            return s;
        }

        /// <summary>
        /// Validate license key against server (HttpClient only).
        /// </summary>
        public async Task<(LicenseResponse Response, string Error)> ValidateAsync(string key, string deviceHash, LicenseProxySettings proxySettings = null)
        {
            // Precedence: the explicit argument, then the constructor default, then a new default
            // LicenseProxySettings.
            var effectiveProxy = proxySettings ?? _defaultProxySettings ?? new LicenseProxySettings();
            var proxyError = ValidateProxySettings(effectiveProxy);
            if (!string.IsNullOrEmpty(proxyError)) return (null, proxyError);

            // A new 32-hex-digit nonce per call; TryParseLicenseResponse rejects any reply that
            // does not echo it, so a reply recorded from an earlier request fails.
            var nonce = Guid.NewGuid().ToString("N");
            var request = new { licenseKey = key, deviceHash, nonce };
            var requestJson = Json.Serialize(request);

            var res = await ValidateWithHttpClientAsync(requestJson, nonce, effectiveProxy).ConfigureAwait(false);
            if (res.Response != null)
            {
                // On success the Error slot carries a diagnostic note, not an error, so callers
                // must test Response rather than Error.
                return (res.Response, $"TransportPath=HttpClient; ProxyMode={effectiveProxy.Mode}");
            }

            return res;
        }

        public async Task<(LicenseResponse Response, string Error)> StartTrialAsync(string deviceHash, LicenseProxySettings proxySettings = null)
        {
            var effectiveProxy = proxySettings ?? _defaultProxySettings ?? new LicenseProxySettings();
            var proxyError = ValidateProxySettings(effectiveProxy);
            if (!string.IsNullOrEmpty(proxyError)) return (null, proxyError);

            var nonce = Guid.NewGuid().ToString("N");
            var request = new { deviceHash, nonce };
            var requestJson = Json.Serialize(request);

            var res = await StartTrialWithHttpClientAsync(requestJson, nonce, effectiveProxy).ConfigureAwait(false);
            if (res.Response != null)
            {
                return (res.Response, $"TransportPath=HttpClient; ProxyMode={effectiveProxy.Mode}");
            }

            return res;
        }

        private async Task<(LicenseResponse Response, string Error)> ValidateWithHttpClientAsync(string requestJson, string nonce, LicenseProxySettings proxySettings)
        {
            // Handler and client are disposed together after the single request; the 10-second
            // timeout covers connecting, sending and reading the response headers.
            using (var handler = CreatePinnedHttpClientHandler(proxySettings))
            using (var http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                // Connection: close asks the server to drop the connection after replying,
                // matching the per-call handler that is disposed anyway.
                http.DefaultRequestHeaders.ConnectionClose = true;
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SAPMassUploader/1.1");

                HttpResponseMessage response;
                try
                {
                    response = await http.PostAsync(_apiUrl, content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // DNS, proxy, timeout and TLS failures, including a certificate rejected by
                    // the pin callback, all arrive here as exceptions and become a transport error
                    // string.
                    return (null, $"HttpClient transport error: {BuildTransportErrorDetail(ex, _apiUrl)} | ProxyMode={proxySettings.Mode}");
                }

                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The full raw body is logged before any status or nonce check, including for
                // failed requests.
                LicenseLogger.Log("  Raw server body: " + responseBody);

                if (!response.IsSuccessStatusCode)
                {
                    // Non-2xx replies prefer a message taken from the body JSON over the status
                    // mapping, and a flattened body snippet is appended.
                    var mappedHttpError = MapHttpStatusToError((int)response.StatusCode, responseBody);
                    return (null, $"HttpClient HTTP {(int)response.StatusCode}: {mappedHttpError} | Body: {BuildBodySnippet(responseBody)} | ProxyMode={proxySettings.Mode}");
                }

                var parsed = TryParseLicenseResponse(responseBody, nonce);
                if (parsed.Response != null) return parsed;

                return (null, $"HttpClient parse error: {parsed.Error}");
            }
        }

        /// <summary>
        /// Mirrors ValidateWithHttpClientAsync step for step, differing only in the target URL, so
        /// changes to headers, timeout or error formatting apply to both methods.
        /// </summary>
        private async Task<(LicenseResponse Response, string Error)> StartTrialWithHttpClientAsync(string requestJson, string nonce, LicenseProxySettings proxySettings)
        {
            using (var handler = CreatePinnedHttpClientHandler(proxySettings))
            using (var http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                http.DefaultRequestHeaders.ConnectionClose = true;
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SAPMassUploader/1.1");

                HttpResponseMessage response;
                try
                {
                    response = await http.PostAsync(_startTrialApiUrl, content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    return (null, $"HttpClient transport error: {BuildTransportErrorDetail(ex, _startTrialApiUrl)} | ProxyMode={proxySettings.Mode}");
                }

                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LicenseLogger.Log("  Raw server body: " + responseBody);

                if (!response.IsSuccessStatusCode)
                {
                    var mappedHttpError = MapHttpStatusToError((int)response.StatusCode, responseBody);
                    return (null, $"HttpClient HTTP {(int)response.StatusCode}: {mappedHttpError} | Body: {BuildBodySnippet(responseBody)} | ProxyMode={proxySettings.Mode}");
                }

                var parsed = TryParseLicenseResponse(responseBody, nonce);
                if (parsed.Response != null) return parsed;

                return (null, $"HttpClient parse error: {parsed.Error}");
            }
        }

        /// <summary>
        /// Only custom mode is checked, so null or system settings pass; a username is required
        /// only when authentication is on and default credentials are off.
        /// </summary>
        private static string ValidateProxySettings(LicenseProxySettings settings)
        {
            if (settings == null) return null;
            if (settings.Mode != LicenseProxyMode.Custom) return null;
            if (string.IsNullOrWhiteSpace(settings.Host))
                return "Proxy settings error: custom proxy host is empty.";
            if (settings.Port <= 0 || settings.Port > 65535)
                return "Proxy settings error: custom proxy port is invalid.";
            if (settings.AuthenticationRequired && !settings.UseDefaultCredentials && string.IsNullOrWhiteSpace(settings.Username))
                return "Proxy settings error: username is required.";
            return null;
        }

        /// <summary>
        /// TLS 1.2 only, with revocation-list checks off; the proxy always comes from BuildProxy,
        /// which returns the system proxy in system mode.
        /// </summary>
        private static HttpClientHandler CreateHttpClientHandler(LicenseProxySettings settings)
        {
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                SslProtocols = SslProtocols.Tls12,
                CheckCertificateRevocationList = false
            };

            var webProxy = BuildProxy(settings);
            handler.Proxy = webProxy;

            // With default credentials, the logged-on user's credentials serve both server and
            // proxy authentication; otherwise the explicit username and password go on the proxy
            // object only.
            if (settings != null && settings.AuthenticationRequired)
            {
                if (settings.UseDefaultCredentials)
                {
                    handler.UseDefaultCredentials = true;
                    handler.DefaultProxyCredentials = CredentialCache.DefaultNetworkCredentials;
                }
                else if (webProxy != null)
                {
                    webProxy.Credentials = new NetworkCredential(settings.Username ?? string.Empty, settings.Password ?? string.Empty);
                }
            }

            return handler;
        }

        private HttpClientHandler CreatePinnedHttpClientHandler(LicenseProxySettings settings)
        {
            var handler = CreateHttpClientHandler(settings);
            // Without a usable pin no callback is installed, so default certificate validation
            // alone applies.
            if (_useCertPinning)
            {
                handler.ServerCertificateCustomValidationCallback = ValidateServerCertificate;
            }
            return handler;
        }

        private bool ValidateServerCertificate(
            HttpRequestMessage request,
            X509Certificate2 certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Any chain or name error fails first, so the pin is checked in addition to normal
            // validation rather than instead of it.
            if (sslPolicyErrors != SslPolicyErrors.None) return false;
            if (!_useCertPinning) return true;
            if (request?.RequestUri == null || certificate == null) return false;

            // Pin only the configured license host.
            if (!string.Equals(request.RequestUri.Host, _apiHost, StringComparison.OrdinalIgnoreCase))
                return true;

            using (var sha256 = SHA256.Create())
            {
                // The pin is the SHA-256 of the whole DER certificate (RawData), not of its public
                // key, so a reissued certificate with the same key no longer matches.
                var actual = BitConverter.ToString(sha256.ComputeHash(certificate.RawData))
                    .Replace("-", "")
                    .ToLowerInvariant();
                return string.Equals(actual, _certPinSha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string NormalizeSha256Hex(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Colon- or dash-separated fingerprints such as "AB:CD:..." with 32 pairs normalize to
            // 64 lowercase hex characters; any other length returns null.
            var normalized = value.Replace(":", string.Empty)
                .Replace("-", string.Empty)
                .Trim()
                .ToLowerInvariant();
            if (normalized.Length != 64) return null;
            return normalized;
        }

        /// <summary>
        /// ".../v1/validate" gives ".../v1/start-trial" and ".../v1/" gives ".../v1/start-trial";
        /// the suffix test ignores case.
        /// </summary>
        private static string BuildEndpointUrl(string validateUrl, string endpointName)
        {
            if (string.IsNullOrWhiteSpace(validateUrl)) return validateUrl;
            if (validateUrl.ToLowerInvariant().EndsWith("/validate"))
            {
                return validateUrl.Substring(0, validateUrl.Length - "/validate".Length) + "/" + endpointName;
            }
            return validateUrl.TrimEnd('/') + "/" + endpointName;
        }

        private static IWebProxy BuildProxy(LicenseProxySettings settings)
        {
            // Null settings or system mode use the proxy configured in the operating system.
            if (settings == null || settings.Mode == LicenseProxyMode.System)
            {
                return WebRequest.GetSystemWebProxy();
            }

            var raw = (settings.Host ?? string.Empty).Trim();
            if (!raw.Contains("://")) raw = "http://" + raw;
            var builder = new UriBuilder(raw) { Port = settings.Port };
            return new WebProxy(builder.Uri);
        }

        private static (LicenseResponse Response, string Error) TryParseLicenseResponse(string responseBody, string nonce)
        {
            try
            {
                var dict = Json.Deserialize<Dictionary<string, object>>(responseBody);
                if (dict == null) return (null, "Server returned empty response.");

                // The payload may arrive as a JSON string (payloadJson) or as a nested object
                // (payload); the object form is serialized again so PayloadJson is text in both
                // cases.
                var signature = dict.ContainsKey("signature") ? dict["signature"] as string : null;
                var payloadJson = dict.ContainsKey("payloadJson") ? dict["payloadJson"] as string : null;
                if (string.IsNullOrEmpty(payloadJson))
                {
                    var payloadObj = dict.ContainsKey("payload") ? dict["payload"] : null;
                    if (payloadObj == null) return (null, "Server response missing 'payload' field.");
                    payloadJson = Json.Serialize(payloadObj);
                }

                // Server wraps the license check result inside the payload as {"valid":..., "nonce":..., ...}.
                // Top-level "valid" may be absent, so we structurally parse the payload JSON instead.
                bool valid = false;
                var payloadDict = Json.Deserialize<Dictionary<string, object>>(payloadJson);
                if (payloadDict != null && payloadDict.ContainsKey("valid"))
                    valid = Convert.ToBoolean(payloadDict["valid"]);

                string payloadNonce = null;
                if (payloadDict != null && payloadDict.ContainsKey("nonce"))
                    payloadNonce = payloadDict["nonce"] as string;

                // The match is exact and ordinal; a missing, empty or non-string nonce also fails.
                if (string.IsNullOrEmpty(payloadNonce) || !string.Equals(payloadNonce, nonce, StringComparison.Ordinal))
                    return (null, "Nonce mismatch — server response cannot be trusted.");

                return (new LicenseResponse
                {
                    Valid = valid,
                    PayloadJson = payloadJson,
                    Signature = signature
                }, null);
            }
            catch (Exception ex)
            {
                // Deserialization or conversion exceptions are caught and become a format error
                // instead of propagating.
                return (null, "Invalid response format: " + ex.Message);
            }
        }

        private static string BuildBodySnippet(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "(empty)";
            var clean = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Line breaks become spaces so the error stays on one line; a 300-character body gives
            // its first 240 characters plus "...".
            if (clean.Length <= 240) return clean;
            return clean.Substring(0, 240) + "...";
        }

        private static string BuildTransportErrorDetail(Exception ex, string apiUrl)
        {
            if (ex == null) return "Unknown transport error.";

            var sb = new StringBuilder();
            sb.Append("Transport error: ");
            sb.Append(ex.GetType().Name);
            sb.Append(" - ");
            sb.Append(ex.Message);

            if (ex.InnerException != null)
            {
                sb.Append(" | Inner: ");
                sb.Append(ex.InnerException.GetType().Name);
                sb.Append(" - ");
                sb.Append(ex.InnerException.Message);
            }

            // Shown as eight hex digits, e.g. HResult -2146233088 prints as 0x80131500.
            sb.Append(" | HResult: 0x");
            sb.Append(ex.HResult.ToString("X8"));

            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                sb.Append(" | Url: ");
                sb.Append(apiUrl);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The first non-blank string among message, error, detail and title wins over the status
        /// code, e.g. {"error":"expired"} with a 404 returns "expired".
        /// </summary>
        private static string MapHttpStatusToError(int statusCode, string body)
        {
            // Parse common JSON shapes first: { message }, { error }, { detail }, { title }
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    var dict = Json.Deserialize<Dictionary<string, object>>(body);
                    if (dict != null)
                    {
                        foreach (var key in new[] { "message", "error", "detail", "title" })
                        {
                            if (dict.ContainsKey(key))
                            {
                                var val = dict[key] as string;
                                if (!string.IsNullOrWhiteSpace(val)) return val;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore body parsing errors, fallback to status mapping below.
                }
            }

            switch (statusCode)
            {
                // 401 and 403 both map to "revoked", codes of 500 and above to "server error", and
                // other unlisted codes to a generic message.
                case 401: return "revoked";
                case 403: return "revoked";
                case 404: return "License key not found.";
                case 409: return "Trial already used for this device.";
                case 429: return "Too many activation attempts. Please try again later.";
                default:
                    return statusCode >= 500 ? "server error" : "License validation failed. Please contact support.";
            }
        }
    }
}
