/*
 * Decides whether a license may be used, by checking its token payload locally and, on a schedule,
 * by asking the license server again. IsPayloadValid checks a stored payload for active status, a
 * future expiry, no revocation flag and a matching device hash. ShouldOnlineValidate says when a
 * server check is due. ValidateOnlineAsync then sends the license key and this device's hash to
 * LicenseService, verifies the returned signature against the embedded public key and rechecks the
 * signed payload's contents. On success it saves a new license file holding the server payload and
 * the current time, and its rejections come back as ValidateResult values carrying a message.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace SAPMassUploader.Licensing
{
    /// <summary>Result of server validation (no exceptions).</summary>
    public class ValidateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Ok leaves Message null.
        /// </summary>
        public static ValidateResult Ok() => new ValidateResult { Success = true };
        public static ValidateResult Fail(string message) => new ValidateResult { Success = false, Message = message };
    }

    /// <summary>
    /// Policy for local payload checks and periodic server validation:
    /// - status = active
    /// - expiration
    /// - revoked state
    /// - device hash
    /// </summary>
    public class LicensePolicy
    {
        /// <summary>
        /// A check is due once this many hours have passed since LastOnlineValidation, and exactly
        /// 24 already counts as due.
        /// </summary>
        public const double OnlineValidationIntervalHours = 24;

        private readonly IConfiguration _config;

        public LicensePolicy(IConfiguration config)
        {
            // The configuration is kept only to build a LicenseService on each online validation.
            _config = config ?? throw new ArgumentNullException("config");
        }

        /// <summary>
        /// Local policy: active status, not expired, not revoked, device hash match.
        /// payload is the JsonObject from the license token.
        /// </summary>
        public bool IsPayloadValid(System.Text.Json.Nodes.JsonObject payload, string currentDeviceHash)
        {
            if (payload == null) return false;
            // Any exception while reading nodes, such as GetValue<string> on a node holding a
            // number, is caught below and becomes false, so a malformed payload never throws out
            // of this method.
            try
            {
                // status (server may send "Active")
                var statusStr = payload["status"]?.GetValue<string>() ?? payload["Status"]?.GetValue<string>();
                // A missing status fails, and the comparison ignores case, so "active" and
                // "Active" both pass.
                if (string.IsNullOrEmpty(statusStr) || !string.Equals(statusStr, "Active", StringComparison.OrdinalIgnoreCase))
                    return false;

                // expiresAt / Expiration (accept DateTime or ISO string from server)
                var expNode = payload["expiresAt"] ?? payload["Expiration"];
                // A payload without an expiry is rejected.
                if (expNode == null) return false;
                DateTime expUtc;
                // Only a JSON value is accepted, so an object or array under the expiry key fails.
                if (expNode is System.Text.Json.Nodes.JsonValue jv1)
                {
                    // A time without UTC kind is relabelled as UTC, not converted: an unspecified
                    // "2030-01-01T10:00:00" is read as 10:00 UTC.
                    if (jv1.TryGetValue<DateTime>(out var dt))
                        expUtc = dt.Kind == DateTimeKind.Utc ? dt : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    else if (jv1.TryGetValue<string>(out var s) && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                        expUtc = parsed.Kind == DateTimeKind.Utc ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                    else
                        return false; // expected DateTime or ISO string
                }
                else
                    return false;
                // An expiry equal to the current instant still passes, and only a time strictly
                // earlier fails.
                if (expUtc < DateTime.UtcNow) return false;

                // isRevoked
                var revokedNode = payload["isRevoked"];
                // Revocation blocks only when isRevoked is a JSON true, while an absent, null or
                // non-boolean value is ignored here.
                if (revokedNode is System.Text.Json.Nodes.JsonValue jv2 && jv2.TryGetValue<bool>(out var revoked) && revoked)
                    return false;

                // deviceHash: server payload must include deviceHash and it must match current device
                var deviceHash = payload["deviceHash"]?.GetValue<string>();
                // deviceHash is required, and the comparison with the caller's hash ignores case.
                if (string.IsNullOrEmpty(deviceHash)) return false;
                if (!string.Equals(deviceHash, currentDeviceHash, StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ShouldOnlineValidate(LicenseFile license)
        {
                // No license, or one that was never validated online, means a check is due.
                if (license?.LastOnlineValidation == null) return true;
            // Example: a last validation 23.5 hours ago gives 23.5 < 24, so false, and at 24 hours
            // or more the result is true.
            return (DateTime.UtcNow - license.LastOnlineValidation.Value).TotalHours >= OnlineValidationIntervalHours;
        }

        /// <summary>
        /// Call server validate (LicenseService), verify signature, check payload, update license file.
        /// Does NOT throw. Returns success or fail; on failure license should be treated as invalid.
        /// </summary>
        public async Task<ValidateResult> ValidateOnlineAsync(LicenseFile license)
        {
            if (license?.Token?.Payload == null)
                return ValidateResult.Fail("No license to validate.");
            // Payload may use PascalCase or camelCase; try both.
            var licenseKeyProp = license.Token.Payload["licenseKey"]?.GetValue<string>()
                ?? license.Token.Payload["LicenseKey"]?.GetValue<string>();
            if (string.IsNullOrEmpty(licenseKeyProp))
                return ValidateResult.Fail("License key missing in payload.");

            AntiTamper.Check();
            // This same hash is sent to the server and must later match the deviceHash inside the
            // signed response.
            var deviceHash = DeviceHelper.GenerateDeviceHash();
            var svc = new LicenseService(_config);
            var (resp, errMsg) = await svc.ValidateAsync(licenseKeyProp, deviceHash).ConfigureAwait(false);
            // A null response means no usable answer, and errMsg, when present, becomes the
            // failure message.
            if (resp == null)
            {
                string msg = string.IsNullOrEmpty(errMsg) ? "Server did not return a valid response." : errMsg;
                IsBlockingServerMessage(msg);
                return ValidateResult.Fail(msg);
            }
            // A response marked not valid fails before any signature work.
            if (!resp.Valid)
                return ValidateResult.Fail(errMsg ?? "License invalid or expired.");
            // Both the payload text and the signature are needed for verification.
            if (string.IsNullOrEmpty(resp.PayloadJson) || string.IsNullOrEmpty(resp.Signature))
                return ValidateResult.Fail("Invalid server response.");

            var publicKeyPem = LicenseVerifier.GetPublicKeyPem();
            if (string.IsNullOrWhiteSpace(publicKeyPem))
                return ValidateResult.Fail("License public key not found.");

            // The signature is checked over PayloadJson exactly as received, before any parsing,
            // so the content checks below run only on text signed by the matching private key.
            var signatureValid = LicenseValidator.VerifySignature(resp.PayloadJson, resp.Signature, publicKeyPem);
            if (!signatureValid)
                return ValidateResult.Fail("Signature verification failed.");

            // This content check accepts more key spellings than IsPayloadValid and returns null
            // on success or a message on failure.
            var payloadValidationError = ValidatePayloadContentsForOnline(resp.PayloadJson, deviceHash);
            if (payloadValidationError != null)
                return ValidateResult.Fail(payloadValidationError);

            // The payload is parsed again as a JsonObject for storing in the token, so a JSON
            // array or scalar stops here.
            var payload = JsonNode.Parse(resp.PayloadJson) as JsonObject;
            if (payload == null)
                return ValidateResult.Fail("Invalid payload.");

            // The new file keeps the old KeyId, stores the raw payload so VerifyToken can later
            // check the exact signed string, and stamps LastOnlineValidation, which restarts
            // ShouldOnlineValidate's 24-hour window.
            var updated = new LicenseFile
            {
                Token = new LicenseToken
                {
                    Payload = payload,
                    PayloadRaw = resp.PayloadJson,
                    Signature = resp.Signature,
                    KeyId = license.Token.KeyId
                },
                LastOnlineValidation = DateTime.UtcNow
            };
            try
            {
                // If saving fails, the whole validation reports failure even though the server
                // accepted the license.
                LicenseFileStorage.Save(updated);
            }
            catch (Exception ex)
            {
                return ValidateResult.Fail("Failed to save license: " + ex.Message);
            }
            return ValidateResult.Ok();
        }

        /// <summary>True if server said revoked/expired/device limit.</summary>
        private static bool IsBlockingServerMessage(string message)
        {
            // Matching is a case-insensitive substring test, so "License Revoked by admin" gives
            // true.
            if (string.IsNullOrEmpty(message)) return false;
            var lower = message.ToLowerInvariant();
            return lower.Contains("revoked") || lower.Contains("expired") || lower.Contains("device limit");
        }

        /// <summary>
        /// License is good only when SERVER payload has:
        /// - expiresAt in the future
        /// - isRevoked == false (if present)
        /// - deviceHash equal to current device
        /// - status == "active" (if present)
        /// Validation fails if any check fails.
        /// </summary>
        private string ValidatePayloadContentsForOnline(string payloadJson, string expectedDeviceHash)
        {
            // Any parse or conversion error, such as Convert.ToBoolean on "yes", is returned as a
            // "Failed to parse payload" message.
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var payloadDict = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(payloadJson);
                if (payloadDict == null)
                    return "Invalid payload.";

                // Convert.ToBoolean also accepts the string "true" here, unlike the strict JSON
                // boolean test in IsPayloadValid.
                if (payloadDict.ContainsKey("isRevoked") && Convert.ToBoolean(payloadDict["isRevoked"]))
                    return "License has been revoked.";

                // MinValue marks "not found", and the first key in the list whose value parses
                // wins.
                DateTime expiry = DateTime.MinValue;
                foreach (var key in new[] { "expiresAt", "ExpiresAt", "Expiration", "expiration" })
                {
                    // The deserialized value is turned back into text and parsed, with the same
                    // relabelling to UTC as in IsPayloadValid.
                    if (payloadDict.ContainsKey(key) && payloadDict[key] != null &&
                        DateTime.TryParse(payloadDict[key].ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    {
                        expiry = parsed.Kind == DateTimeKind.Utc ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                        break;
                    }
                }
                if (expiry == DateTime.MinValue)
                    return "Payload missing expiration date.";
                if (expiry < DateTime.UtcNow)
                    return "License expired.";

                // A non-string value becomes null through "as" and is treated as missing.
                var payloadDeviceHash = payloadDict.ContainsKey("deviceHash") ? payloadDict["deviceHash"] as string : (payloadDict.ContainsKey("DeviceHash") ? payloadDict["DeviceHash"] as string : null);
                if (string.IsNullOrEmpty(payloadDeviceHash))
                    return "Server payload missing deviceHash — cannot verify device binding.";
                if (!string.Equals(payloadDeviceHash, expectedDeviceHash, StringComparison.OrdinalIgnoreCase))
                    return "License is bound to another device.";

                string statusVal = payloadDict.ContainsKey("status") ? payloadDict["status"] as string : (payloadDict.ContainsKey("Status") ? payloadDict["Status"] as string : null);
                // Unlike IsPayloadValid, a missing status is allowed here, and only a present
                // status other than active fails.
                if (!string.IsNullOrEmpty(statusVal) && !string.Equals(statusVal, "active", StringComparison.OrdinalIgnoreCase))
                    return "License status is not active: " + statusVal;

                // Null tells the caller that every check passed.
                return null;
            }
            catch (Exception ex)
            {
                return "Failed to parse payload: " + ex.Message;
            }
        }
    }
}
