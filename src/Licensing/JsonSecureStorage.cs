/*
 * Keeps a string, expected to be license JSON, in license.dat under the user's roaming
 * application-data folder, encrypted with Windows DPAPI for the current user so only that Windows
 * account can decrypt it. Save, Load and Clear each resolve the path through GetLicenseFilePath
 * and swallow every exception, so callers only see failures as a null from Load or a file left as
 * it was.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Secure storage using DPAPI to encrypt license JSON.
    /// </summary>
    public static class SecureStorage
    {
        /// <summary>
        /// Creates the SAPMassUploader folder as a side effect, so Load and Clear also create it
        /// even when no license file exists.
        /// </summary>
        private static string GetLicenseFilePath()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SAPMassUploader");

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return Path.Combine(path, "license.dat");
        }

        /// <summary>
        /// Save encrypted JSON to disk using DPAPI.
        /// </summary>
        public static void Save(string content)
        {
            try
            {
                string path = GetLicenseFilePath();
                byte[] data = Encoding.UTF8.GetBytes(content);
                // No extra entropy is passed, so Load must also pass null to decrypt; a null
                // content makes GetBytes throw, which the catch absorbs, and nothing is written.
                byte[] encrypted = ProtectedData.Protect(
                    data,
                    null,
                    DataProtectionScope.CurrentUser);

                File.WriteAllBytes(path, encrypted);
            }
            catch
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Load and decrypt JSON string from disk using DPAPI.
        /// </summary>
        public static string Load()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (!File.Exists(path))
                    return null;

                byte[] encrypted = File.ReadAllBytes(path);
                // Throws when the bytes were protected by another Windows user or are not DPAPI
                // data; the catch turns that into null, the same result as a missing file.
                byte[] decrypted = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Delete the encrypted license file.
        /// </summary>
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
                // Silent fail
            }
        }
    }
}
