/*
 * Keeps a signed licence token together with the time of its last online validation, and moves
 * both to and from SecureStorage as one JSON object with the keys token and lastOnlineValidation.
 * TryLoad reads the same key names that Save writes, so a saved licence loads back with the same
 * values.
 */
using System;
using System.Text.Json.Nodes;

namespace SAPMassUploader.Licensing
{
    /// <summary>Signed licence as issued by the licence server.</summary>
    public class LicenseToken
    {
        public JsonObject Payload { get; set; }
        /// <summary>The exact payload string the server signed.</summary>
        public string PayloadRaw { get; set; }
        public string Signature { get; set; }
        public string KeyId { get; set; }
    }

    /// <summary>Local licence file: the token and the time of the last successful online validation.</summary>
    public class LicenseFile
    {
        public LicenseToken Token { get; set; }
        public DateTime? LastOnlineValidation { get; set; }
    }

    /// <summary>
    /// Stores the local licence as JSON through the encrypted <see cref="SecureStorage"/>.
    /// </summary>
    public static class LicenseFileStorage
    {
        public static bool TryLoad(out LicenseFile license)
        {
            license = null;
            try
            {
                string json = SecureStorage.Load();
                if (string.IsNullOrWhiteSpace(json))
                    return false;
                // Any storage, parse or type error is caught below and reported as false with
                // license null. A root without a token object also gives false, while missing
                // fields inside the token come back as null.
                var root = JsonNode.Parse(json) as JsonObject;
                var token = root?["token"] as JsonObject;
                if (token == null)
                    return false;
                license = new LicenseFile
                {
                    Token = new LicenseToken
                    {
                        Payload = token["payload"]?.DeepClone() as JsonObject,
                        PayloadRaw = token["payloadRaw"]?.GetValue<string>(),
                        Signature = token["signature"]?.GetValue<string>(),
                        KeyId = token["keyId"]?.GetValue<string>()
                    },
                    LastOnlineValidation = root["lastOnlineValidation"]?.GetValue<DateTime>()
                };
                return true;
            }
            catch
            {
                license = null;
                return false;
            }
        }

        public static void Save(LicenseFile license)
        {
            var root = new JsonObject
            {
                ["token"] = new JsonObject
                {
                    ["payload"] = license.Token?.Payload?.DeepClone(),
                    ["payloadRaw"] = license.Token?.PayloadRaw,
                    ["signature"] = license.Token?.Signature,
                    ["keyId"] = license.Token?.KeyId
                },
                ["lastOnlineValidation"] = license.LastOnlineValidation
            };
            SecureStorage.Save(root.ToJsonString());
        }

        public static void Delete()
        {
            SecureStorage.Clear();
        }
    }
}
