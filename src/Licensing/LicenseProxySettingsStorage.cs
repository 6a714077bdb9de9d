/*
 * Persists license proxy settings as JSON in the user's roaming application-data folder and
 * rebuilds a LicenseProxySettings from it, with the password protected by DPAPI for the current
 * user and stored as Base64. Load tolerates bad input: missing, empty or unparsable files give
 * null, and bad fields fall back to defaults through the Read helpers. Save writes every field and
 * lets I/O errors reach the caller, while ResetToSystemProxy deletes the file so the next Load
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SAPMassUploader.Licensing
{
    public static class LicenseProxySettingsStorage
    {
        private const string AppName = "SAPMassUploader";
        private const string FileName = "proxy.settings.json";
        /// <summary>
        /// Shared serializer reading into a loose dictionary, so numbers and booleans arrive as CLR
        /// values that the Read helpers convert via ToString.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Only builds the path; Save creates the folder when it is missing.
        /// </summary>
        public static string GetPath()
        {
            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppName);
            return Path.Combine(baseDir, FileName);
        }

        public static LicenseProxySettings Load()
        {
            try
            {
                var path = GetPath();
                if (!File.Exists(path))
                    return null;

                string content = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(content))
                    return null;

                var raw = Json.Deserialize<Dictionary<string, object>>(content);
                if (raw == null)
                    return null;

                var proxy = new LicenseProxySettings();

                string mode = ReadString(raw, "mode");
                // Only "custom" in any letter case selects Custom; a missing or unknown mode falls
                // back to System.
                proxy.Mode = string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase)
                    ? LicenseProxyMode.Custom
                    : LicenseProxyMode.System;

                proxy.Host = ReadString(raw, "host") ?? string.Empty;
                int port = ReadInt(raw, "port", 8080);
                // Out-of-range or unparsable ports become 8080, e.g. 0, 70000 and "abc" all give
                // 8080.
                proxy.Port = port > 0 && port <= 65535 ? port : 8080;

                proxy.AuthenticationRequired = ReadBool(raw, "authRequired", false);
                // When the key is absent, default credentials are assumed on.
                proxy.UseDefaultCredentials = ReadBool(raw, "useDefaultCredentials", true);
                proxy.Username = ReadString(raw, "username") ?? string.Empty;
                proxy.Password = UnprotectPassword(ReadString(raw, "password"));

                return proxy;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// No try/catch: folder creation or write failures surface as exceptions; a null settings
        /// object is silently ignored.
        /// </summary>
        public static void Save(LicenseProxySettings settings)
        {
            if (settings == null)
                return;

            var raw = new Dictionary<string, object>
            {
                ["mode"] = settings.Mode == LicenseProxyMode.Custom ? "custom" : "system",
                ["host"] = settings.Host ?? string.Empty,
                ["port"] = settings.Port,
                ["authRequired"] = settings.AuthenticationRequired,
                ["useDefaultCredentials"] = settings.UseDefaultCredentials,
                ["username"] = settings.Username ?? string.Empty,
                ["password"] = ProtectPassword(settings.Password)
            };

            var path = GetPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = Json.Serialize(raw);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        public static bool ResetToSystemProxy()
        {
            try
            {
                var path = GetPath();
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Protects the proxy password with DPAPI for the current user and encodes it as Base64
        /// </summary>
        private static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return string.Empty;
            // Protected without entropy, so UnprotectPassword must also pass null; an empty
            // password is stored as an empty string and not protected.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Decodes and unprotects the proxy password; a file saved before it was protected holds it as plain text
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return string.Empty;
            try
            {
                byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // Text that is not Base64 or cannot be unprotected by this Windows user is
                // returned unchanged, so a plain-text password in the file still loads.
                return stored;
            }
        }

        private static string ReadString(IDictionary<string, object> raw, string key)
        {
            if (raw == null || !raw.ContainsKey(key) || raw[key] == null)
                return null;
            return raw[key].ToString();
        }

        private static int ReadInt(IDictionary<string, object> raw, string key, int fallback)
        {
            if (raw == null || !raw.ContainsKey(key) || raw[key] == null)
                return fallback;

            int value;
            // A deserialized number's ToString parses back, e.g. 3128 gives 3128; anything
            // non-integer, including 3128.5, gives the fallback.
            if (!int.TryParse(raw[key].ToString(), out value))
                return fallback;
            return value;
        }

        private static bool ReadBool(IDictionary<string, object> raw, string key, bool fallback)
        {
            if (raw == null || !raw.ContainsKey(key) || raw[key] == null)
                return fallback;

            bool value;
            // bool.TryParse ignores case, so "True" from ToString on a deserialized bool parses;
            // anything else gives the fallback.
            if (!bool.TryParse(raw[key].ToString(), out value))
                return fallback;
            return value;
        }
    }
}
