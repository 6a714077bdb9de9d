/*
 * Activates or restores a license by combining a device hash, the license server response and an
 * RSA public key. ValidateAsync and StartTrialAsync follow one path: anti-tamper check, device
 * hash, server call, the server's Valid flag, a signature check over the raw payload JSON,
 * ValidatePayloadContents, and only then a local save through LicenseFileStorage. ValidateCached
 * instead reads LicenseStorage, rechecks the signature and payload against a freshly computed
 * device hash, and clears that cache on a failed check. Failures come back as user-facing
 * messages, with server error text mapped by ToUserFriendlyLicenseError.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using SAPMassUploader.Licensing;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Orchestrates license validation: device hash, API call, signature verification, and local storage.
    /// </summary>
    public class LicenseManager
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// PEM text loaded once at construction; every signature check in this class uses it.
        /// </summary>
        private readonly string _publicKey;
        private readonly LicenseService _licenseService;
        /// <summary>
        /// Used only to read the payload as a loose dictionary, so that several key spellings can
        /// be probed.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer;

        /// <summary>
        /// Throws when config is null or the public key is blank, so no method ever runs with an
        /// empty key.
        /// </summary>
        public LicenseManager(IConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _publicKey = LicenseVerifier.GetPublicKeyPem();
            if (string.IsNullOrWhiteSpace(_publicKey))
                throw new InvalidOperationException("License public key not found. Please contact support.");
            _licenseService = new LicenseService(config);
            _serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        }

        /// <summary>
        /// Full validation: device hash → /api/activate → verify signature → save all.
        /// </summary>
        public async Task<(bool success, string errorMessage)> ValidateAsync(string licenseKey, LicenseProxySettings proxySettings = null)
        {
            LicenseLogger.LogSection("ValidateAsync START");
            LicenseLogger.Log($"LicenseKey: {(string.IsNullOrEmpty(licenseKey) ? "(empty)" : "(provided)")}");
            // Diagnostic only: shows DebugApi when set, else ProductionApi; the value is not
            // passed on from here.
            LicenseLogger.Log($"ApiUrl (DebugApi/ProductionApi): {_config["License:DebugApi"] ?? _config["License:ProductionApi"] ?? "(not set)"}");
            // Reports NO when the key still contains the YOUR_PUBLIC_KEY marker text, even though
            // the constructor accepted it as non-blank.
            LicenseLogger.Log($"PublicKey configured: {(!string.IsNullOrWhiteSpace(_publicKey) && !_publicKey.Contains("YOUR_PUBLIC_KEY") ? "YES" : "NO — placeholder or empty!")}");

            // AntiTamper.Check ends the process through Environment.FailFast when a debugger is
            // attached or the executable hash differs from the expected one, so nothing below runs
            // in those cases.
            AntiTamper.Check();

            string deviceHash;
            // The hash is needed both for the request and for the later payload comparison, so
            // failing to compute it stops activation before any network call.
            try
            {
                deviceHash = DeviceHelper.GenerateDeviceHash();
                LicenseLogger.Log($"DeviceHash: {deviceHash}");
            }
            catch (Exception ex)
            {
                LicenseLogger.LogError("DeviceHelper.GenerateDeviceHash", ex);
                return (false, "Unable to identify this device. Please contact support.");
            }

            LicenseLogger.Log("Calling LicenseService.ValidateAsync...");
            (LicenseResponse response, string errorDetail) result;
            // Only thrown exceptions are mapped to the connection message here; a returned
            // errorDetail is mapped later by ToUserFriendlyLicenseError.
            try
            {
                result = await _licenseService.ValidateAsync(licenseKey, deviceHash, proxySettings).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LicenseLogger.LogError("LicenseService.ValidateAsync (exception)", ex);
                return (false, "Cannot connect to the license server. Please check your internet connection.");
            }
            var response = result.response;
            var errorDetail = result.errorDetail;

            // A null response and Valid=false are both treated as rejection and nothing is
            // written, so any previously stored license stays untouched.
            if (response == null)
            {
                LicenseLogger.Log($"[FAIL] Server returned null. ErrorDetail: {errorDetail}");
                return (false, ToUserFriendlyLicenseError(errorDetail));
            }

            LicenseLogger.Log($"Server response: Valid={response.Valid}");
            LicenseLogger.Log($"  PayloadJson: {(string.IsNullOrEmpty(response.PayloadJson) ? "(empty)" : response.PayloadJson.Length + " chars")}");
            // Logs at most the first 40 characters; Math.Min keeps Substring in range for shorter
            // signatures.
            LicenseLogger.Log($"  Signature:   {(string.IsNullOrEmpty(response.Signature) ? "(empty)" : response.Signature.Substring(0, Math.Min(40, response.Signature.Length)) + "...")}");

            if (!response.Valid)
            {
                LicenseLogger.Log($"[FAIL] Server returned Valid=false. ErrorDetail: {errorDetail}");
                // Não salva nada, retorna a mensagem específica do servidor se houver
                return (false, ToUserFriendlyLicenseError(errorDetail));
            }

            LicenseLogger.Log("Verifying RSA signature...");
            bool sigOk;
            // The signature is checked over the exact PayloadJson string the server sent, before
            // any of its fields are read, so payload values are acted on only once the signature
            // holds.
            try
            {
                sigOk = LicenseValidator.VerifySignature(response.PayloadJson, response.Signature, _publicKey);
            }
            catch (Exception ex)
            {
                LicenseLogger.LogError("LicenseValidator.VerifySignature", ex);
                return (false, "License verification failed. Please contact support.");
            }

            if (!sigOk)
            {
                LicenseLogger.Log("[FAIL] RSA signature verification FAILED.");
                LicenseLogger.Log($"  PublicKey starts with: {(_publicKey?.Length > 60 ? _publicKey.Substring(0, 60) : _publicKey)}");
                return (false, "License verification failed. Please contact support.");
            }
            LicenseLogger.Log("RSA signature OK.");

            LicenseLogger.Log("Validating payload contents...");
            // deviceHash is the one computed above, so a payload issued for another hash fails
            // here even with a valid signature.
            var payloadError = ValidatePayloadContents(response.PayloadJson, deviceHash);
            if (payloadError != null)
            {
                LicenseLogger.Log($"[FAIL] Payload validation failed: {payloadError}");
                return (false, payloadError);
            }
            LicenseLogger.Log("Payload contents OK.");

            // Save local license after successful validation
            var payloadObject = JsonNode.Parse(response.PayloadJson) as JsonObject;
            // Only a JSON object is stored; PayloadRaw keeps the exact signed text alongside the
            // parsed Payload.
            if (payloadObject != null)
            {
                var localLicenseFile = new LicenseFile
                {
                    Token = new LicenseToken
                    {
                        Payload = payloadObject,
                        PayloadRaw = response.PayloadJson,
                        Signature = response.Signature,
                        KeyId = null
                    },
                    LastOnlineValidation = DateTime.UtcNow
                };

                // A failed save is only logged: activation still returns success to the caller.
                try
                {
                    LicenseFileStorage.Save(localLicenseFile);
                }
                catch (Exception ex)
                {
                    LicenseLogger.LogError("LicenseFileStorage.Save", ex);
                }
            }

            LicenseLogger.Log("[SUCCESS] License validated and cached.");
            return (true, null);
        }

        /// <summary>
        /// Same verification chain as ValidateAsync but without a license key and with stricter
        /// ending: a non-object payload or a failed save returns failure instead of success.
        /// </summary>
        public async Task<(bool success, string errorMessage)> StartTrialAsync(LicenseProxySettings proxySettings = null)
        {
            AntiTamper.Check();

            string deviceHash;
            try
            {
                deviceHash = DeviceHelper.GenerateDeviceHash();
            }
            catch
            {
                return (false, "Unable to identify this device. Please contact support.");
            }

            (LicenseResponse response, string errorDetail) result;
            try
            {
                result = await _licenseService.StartTrialAsync(deviceHash, proxySettings).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LicenseLogger.LogError("LicenseService.StartTrialAsync (exception)", ex);
                return (false, "Cannot connect to the license server. Please check your internet connection.");
            }

            var response = result.response;
            var errorDetail = result.errorDetail;

            if (response == null)
                return (false, ToUserFriendlyLicenseError(errorDetail));

            if (!response.Valid)
                return (false, ToUserFriendlyLicenseError(errorDetail));

            bool sigOk;
            try
            {
                sigOk = LicenseValidator.VerifySignature(response.PayloadJson, response.Signature, _publicKey);
            }
            catch
            {
                return (false, "License verification failed. Please contact support.");
            }

            if (!sigOk)
                return (false, "License verification failed. Please contact support.");

            var payloadError = ValidatePayloadContents(response.PayloadJson, deviceHash);
            if (payloadError != null)
                return (false, payloadError);

            // Parsing again with JsonNode gives the object stored in the token; a non-object
            // result is rejected here rather than skipped.
            var payloadObject = JsonNode.Parse(response.PayloadJson) as JsonObject;
            if (payloadObject == null)
                return (false, "Invalid response from license server.");

            var localLicenseFile = new LicenseFile
            {
                Token = new LicenseToken
                {
                    Payload = payloadObject,
                    PayloadRaw = response.PayloadJson,
                    Signature = response.Signature,
                    KeyId = null
                },
                LastOnlineValidation = DateTime.UtcNow
            };

            // Unlike ValidateAsync, a failed save fails the trial, so success is reported only
            // when the trial license was written.
            try
            {
                LicenseFileStorage.Save(localLicenseFile);
            }
            catch (Exception ex)
            {
                LicenseLogger.LogError("LicenseFileStorage.Save(trial)", ex);
                return (false, "Failed to save trial license. Please try again.");
            }

            return (true, null);
        }

        /// <summary>
        /// Validates cached license: checks %APPDATA%\SAPMassUploader\license.dat.
        /// </summary>
        public bool ValidateCached()
        {
            LicenseLogger.LogSection("ValidateCached START");
            AntiTamper.Check();

            // Reads the three-line LicenseStorage format; a missing, short or undecodable file
            // gives null and so false.
            var cached = LicenseStorage.Load();
            if (cached == null)
            {
                LicenseLogger.Log("[FAIL] No cached license found.");
                return false;
            }
            LicenseLogger.Log($"Cached license found. Verifying signature...");

            // There is no try/catch in this method, so exceptions from VerifySignature or
            // GenerateDeviceHash reach the caller instead of becoming false.
            if (!LicenseValidator.VerifySignature(cached.PayloadJson, cached.Signature, _publicKey))
            {
                LicenseLogger.Log("[FAIL] Cached license signature invalid. Clearing cache.");
                // Clearing on failure means the next call finds no cache and returns false at
                // once.
                LicenseStorage.Clear();
                return false;
            }
            LicenseLogger.Log("Cached signature OK. Validating payload...");

            // The hash is recomputed on every call, so a cached payload bound to a different hash
            // fails the comparison below.
            var deviceHash = DeviceHelper.GenerateDeviceHash();
            var payloadError = ValidatePayloadContents(cached.PayloadJson, deviceHash);
            if (payloadError != null)
            {
                LicenseLogger.Log($"[FAIL] Cached payload invalid: {payloadError}. Clearing cache.");
                LicenseStorage.Clear();
                return false;
            }

            LicenseLogger.Log("[SUCCESS] Cached license valid.");
            return true;
        }

        /// <summary>
        /// Deletes only the LicenseStorage file that ValidateCached reads.
        /// </summary>
        public void ClearCache()
        {
            LicenseStorage.Clear();
        }

        /// <summary>
        /// Returns null when the payload passes, otherwise the user-facing reason. Checks run in a
        /// fixed order and the first failing rule decides the message, e.g. a payload both revoked
        /// and expired reports revoked.
        /// </summary>
        private string ValidatePayloadContents(string payloadJson, string expectedDeviceHash)
        {
            try
            {
                var payload = _serializer.Deserialize<Dictionary<string, object>>(payloadJson);
                if (payload == null)
                {
                    LicenseLogger.Log("  Payload deserialized to null.");
                    return "Invalid response from license server.";
                }

                // Expiration: try multiple casing conventions
                DateTime expDate = DateTime.MinValue;
                // Keys are tried in this order and the first whose value parses wins; a key that
                // is present but unparsable falls through to the next.
                foreach (var expKey in new[] { "expiresAt", "ExpiresAt", "Expiration", "expiration" })
                {
                    if (payload.ContainsKey(expKey) && payload[expKey] != null)
                    {
                        if (DateTime.TryParse(payload[expKey].ToString(), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime ed))
                        {
                            // A value without zone information, or one the parse turned into
                            // Local, keeps its clock reading and is only relabelled UTC, so 12:00
                            // stays 12:00 in the comparisons below.
                            expDate = ed.Kind == DateTimeKind.Utc ? ed : DateTime.SpecifyKind(ed, DateTimeKind.Utc);
                            break;
                        }
                    }
                }

                // IssuedAt: server's UTC clock at time of signing
                DateTime? issuedAt = null;
                // serverTime takes priority over issuedAt; when no key parses, issuedAt stays null
                // and the freshness check is skipped.
                foreach (var serverTimeKey in new[] { "serverTime", "issuedAt", "IssuedAt" })
                {
                    if (payload.ContainsKey(serverTimeKey) && payload[serverTimeKey] != null)
                    {
                        if (DateTime.TryParse(payload[serverTimeKey].ToString(), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime st))
                        {
                            issuedAt = st.Kind == DateTimeKind.Utc ? st : DateTime.SpecifyKind(st, DateTimeKind.Utc);
                            break;
                        }
                    }
                }

                // Lowercase deviceHash wins whenever that key exists, even with a null value; a
                // non-string value becomes null through the as cast and later fails as
                // unverifiable.
                string payloadDeviceHash = payload.ContainsKey("deviceHash")
                    ? payload["deviceHash"] as string
                    : payload.ContainsKey("DeviceHash")
                        ? payload["DeviceHash"] as string
                        : null;

                // Convert.ToBoolean accepts a JSON boolean or a "true"/"false" string; any other
                // string throws and ends in the catch as an invalid response.
                bool isRevoked = payload.ContainsKey("isRevoked") &&
                    Convert.ToBoolean(payload["isRevoked"]);

                string payloadLicenseKey = payload.ContainsKey("licenseKey")
                    ? payload["licenseKey"] as string
                    : payload.ContainsKey("LicenseKey")
                        ? payload["LicenseKey"] as string
                        : null;

                // Detailed diagnostic logging
                LicenseLogger.Log($"  Payload.LicenseKey:  {(payloadLicenseKey != null ? "(present)" : "(not in payload)")}");
                LicenseLogger.Log($"  Payload.DeviceHash:  {payloadDeviceHash ?? "(not in payload)"}");
                LicenseLogger.Log($"  Payload.Expiration:  {expDate:O} (UTC now: {DateTime.UtcNow:O})");
                LicenseLogger.Log($"  Payload.IssuedAt:    {(issuedAt.HasValue ? issuedAt.Value.ToString("O") : "(not in payload)")}");
                LicenseLogger.Log($"  Payload.IsRevoked:   {isRevoked}");
                LicenseLogger.Log($"  Expected DeviceHash: {expectedDeviceHash}");

                if (isRevoked)
                    return "License has been revoked.";

                // MinValue means no expiration key parsed, which is treated as a malformed
                // response rather than a license that never expires.
                if (expDate == DateTime.MinValue)
                    return "Invalid response from license server.";

                // The message shows the expiry in local time as day.month.year.
                if (expDate < DateTime.UtcNow)
                    return $"Your license expired on {expDate.ToLocalTime():dd.MM.yyyy}.";

                if (string.IsNullOrEmpty(payloadDeviceHash))
                    return "License verification failed. Please contact support.";

                // Compared case-insensitively, so hashes differing only in hex letter case still
                // match.
                if (!string.Equals(payloadDeviceHash, expectedDeviceHash, StringComparison.OrdinalIgnoreCase))
                    return "This license is registered to a different device.";

                // Validate IssuedAt freshness (guards against local clock manipulation)
                if (issuedAt.HasValue)
                {
                    // Example: signed at 10:00 UTC and checked at 10:06 UTC gives 6 minutes, over
                    // the limit; an age of exactly 5 minutes still passes.
                    double ageMinutes = (DateTime.UtcNow - issuedAt.Value).TotalMinutes;
                    if (ageMinutes > 5)
                        return "License server response is outdated. Please try again.";
                }

                return null; // all checks passed
            }
            catch (Exception ex)
            {
                // Any exception, such as malformed JSON or a non-boolean isRevoked string, is
                // reported as an invalid server response rather than thrown.
                LicenseLogger.LogError("ValidatePayloadContents deserialization", ex);
                return "Invalid response from license server.";
            }
        }

        /// <summary>
        /// Matches lowercase substrings of the raw text in a fixed order and returns the first hit;
        /// e.g. "Trial already used (HTTP 403)" gives the trial message because that check runs
        /// before the status-code checks.
        /// </summary>
        private static string ToUserFriendlyLicenseError(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "License validation failed. Please contact support.";

            var text = raw.ToLowerInvariant();

            if (text.Contains("device limit"))
                return "Device limit exceeded for this license. Please contact support.";
            if (text.Contains("trial already used"))
                return "Trial has already been used on this device.";
            if (text.Contains("revoked"))
                return "Your license has been revoked. Please contact support.";
            if (text.Contains("expired"))
                return "Your license has expired. Please contact support to renew.";
            if (text.Contains("different device") || text.Contains("bound to another device"))
                return "This license is registered to a different device.";
            if (text.Contains("not found"))
                return "License key not found. Please check your license key.";
            // "attempt" alone also matches, so any text mentioning an attempt lands here before
            // the network and status-code checks.
            if (text.Contains("too many") || text.Contains("attempt"))
                return "Too many activation attempts. Please try again later.";
            // Checked before status codes, so "HTTP 503 proxy error" reports a connection problem,
            // not server unavailability.
            if (text.Contains("transport error") ||
                text.Contains("httprequestexception") ||
                text.Contains("webexception") ||
                text.Contains("timed out") ||
                text.Contains("timeout") ||
                text.Contains("connect") ||
                text.Contains("connection") ||
                text.Contains("tls") ||
                text.Contains("ssl") ||
                text.Contains("proxy"))
                return "Cannot connect to the license server. Check your network/proxy settings and try again.";

            if (text.Contains("http 401"))
                return "License authorization failed. Please contact support.";
            if (text.Contains("http 403"))
                return "Access to license validation was denied. Please contact support.";
            if (text.Contains("http 404"))
                return "License service is unavailable. Please try again later.";
            if (text.Contains("http 429"))
                return "Too many activation attempts. Please try again later.";
            // Catches any status text starting with 5, e.g. "HTTP 500" or "HTTP 503".
            if (text.Contains("http 5"))
                return "License server is temporarily unavailable. Please try again later.";

            return "License validation failed. Please contact support.";
        }
    }
}
