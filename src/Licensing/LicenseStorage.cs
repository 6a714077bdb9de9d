/*
 * Keeps a cached license as three text lines in license.dat under the user's roaming
 * application-data folder: license key, Base64 payload JSON, signature. CachedLicense is the
 * in-memory form Load returns; Save, Load and Clear swallow every exception, so a failure leaves
 * the file as it was or reads as no cached license.
 */
using System;
using System.IO;
using System.Text;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Stores and retrieves the license from %APPDATA%\SAPMassUploader\license.dat.
    /// License key and signature are plain text; payload is Base64.
    /// </summary>
    public class CachedLicense
    {
        public string LicenseKey { get; set; }
        public string PayloadJson { get; set; }
        public string Signature { get; set; }
    }

    public static class LicenseStorage
    {
        private static string GetLicenseFilePath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SAPMassUploader");
            return Path.Combine(dir, "license.dat");
        }

        public static void Save(string licenseKey, string payloadJson, string signature)
        {
            try
            {
                string path = GetLicenseFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Base64 keeps line breaks inside the JSON from splitting the record, since Load
                // splits on every line break.
                string payloadB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson ?? ""));
                string content = (licenseKey ?? "") + "\n" + payloadB64 + "\n" + (signature ?? "");

                File.WriteAllText(path, content);
            }
            catch
            {
            }
        }

        public static CachedLicense Load()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (!File.Exists(path))
                    return null;

                string content = File.ReadAllText(path);
                // Splitting on both newline and carriage return accepts CRLF endings; empty
                // entries are dropped, so blank lines between fields are ignored.
                string[] lines = content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // Fewer than three entries returns null here, and invalid Base64 in the second
                // entry reaches the catch and also returns null.
                if (lines.Length < 3)
                    return null;

                byte[] payloadBytes = Convert.FromBase64String(lines[1]);
                string payloadJson = Encoding.UTF8.GetString(payloadBytes);

                return new CachedLicense
                {
                    LicenseKey = lines[0],
                    PayloadJson = payloadJson,
                    Signature = lines[2]
                };
            }
            catch
            {
                return null;
            }
        }

        public static void Clear()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
