using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;

namespace SAPMassUploader
{
    /// <summary>
    /// Represents a SAP credential profile
    /// </summary>
    public class SAPCredentialProfile
    {
        public string ProfileName { get; set; }
        public string System { get; set; }
        public string Client { get; set; }
        public string UserName { get; set; }
        public string PasswordEncrypted { get; set; } // Stores the DPAPI-protected password, Base64-encoded
        public string Language { get; set; }
        public DateTime LastUsed { get; set; }

        /// <summary>
        /// Gets the password (decodes from PasswordEncrypted)
        /// </summary>
        public string GetPassword()
        {
            // Any decoding or unprotect failure also yields "", so callers cannot tell a missing
            // password from an unreadable one.
            if (string.IsNullOrEmpty(PasswordEncrypted))
                return "";

            try
            {
                return DecryptPassword(PasswordEncrypted);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sets the password (encodes it)
        /// </summary>
        public void SetPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                PasswordEncrypted = "";
                return;
            }

            PasswordEncrypted = EncryptPassword(password);
        }

        /// <summary>
        /// Protects the password with DPAPI for the current user and encodes it as Base64
        /// </summary>
        private static string EncryptPassword(string password)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(password);
                // With CurrentUser scope, only the same Windows user account can unprotect the
                // value. No extra entropy is supplied.
                byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                // A failure here stores "", so the profile then reads back with an empty password.
                return "";
            }
        }

        /// <summary>
        /// Decodes the password from Base64 and unprotects it with DPAPI
        /// </summary>
        private static string DecryptPassword(string encrypted)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(encrypted);
                try
                {
                    bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                    // Older profiles hold the password as plain Base64; it is protected on next save.
                }
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Generates a default profile name from connection details
        /// </summary>
        public string GenerateDefaultProfileName()
        {
            // For example, System "PRD", Client "100" and UserName "JDOE" give "PRD - 100/JDOE".
            return $"{System} - {Client}/{UserName}";
        }

        public override string ToString()
        {
            // Only a null name falls back to the generated one. An empty ProfileName displays as
            // empty.
            return ProfileName ?? GenerateDefaultProfileName();
        }
    }

    /// <summary>
    /// Manages SAP credential profiles with persistence
    /// </summary>
    public static class SAPCredentialsManager
    {
        private static string GetCredentialsFilePath()
        {
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SAPMassUploader"
            );

            // Every load and save creates the folder if it is absent.
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            return Path.Combine(appDataPath, "sap_credentials.json");
        }

        /// <summary>
        /// Loads all saved credential profiles
        /// </summary>
        public static List<SAPCredentialProfile> LoadCredentials(bool throwOnError = false)
        {
            string filePath = GetCredentialsFilePath();

            if (!File.Exists(filePath))
            {
                return new List<SAPCredentialProfile>();
            }

            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                // An empty or whitespace-only file counts as no profiles rather than a parse
                // error.
                if (string.IsNullOrWhiteSpace(json))
                    return new List<SAPCredentialProfile>();

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                List<SAPCredentialProfile> profiles = serializer.Deserialize<List<SAPCredentialProfile>>(json);

                // Sort by LastUsed descending (most recent first)
                if (profiles != null)
                {
                    profiles = profiles.OrderByDescending(p => p.LastUsed).ToList();
                }

                return profiles ?? new List<SAPCredentialProfile>();
            }
            catch (Exception) when (!throwOnError)
            {
                // With throwOnError false, a file that cannot be read or parsed reads as an empty
                // list.
                return new List<SAPCredentialProfile>();
            }
        }

        /// <summary>
        /// Saves credential profiles to disk
        /// </summary>
        public static void SaveCredentials(List<SAPCredentialProfile> profiles)
        {
            string filePath = GetCredentialsFilePath();

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(profiles);
                // Rewrites the whole file, so the list passed in must hold every profile that
                // should remain.
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves a single profile (adds or updates)
        /// </summary>
        public static void SaveProfile(SAPCredentialProfile profile)
        {
            // Throwing here keeps a malformed file from being overwritten by a list holding only
            // this profile.
            var profiles = LoadCredentials(throwOnError: true);

            // Find existing profile by name or by system/client/user combination
            var existingProfile = profiles.FirstOrDefault(p =>
                p.ProfileName == profile.ProfileName ||
                (p.System == profile.System && p.Client == profile.Client && p.UserName == profile.UserName));

            // The first match in LastUsed order wins. Either a name match or a
            // System/Client/UserName match is enough, and two null names also match.
            if (existingProfile != null)
            {
                // Update existing
                existingProfile.System = profile.System;
                existingProfile.Client = profile.Client;
                existingProfile.UserName = profile.UserName;
                // Passing through plain text means an empty password clears the stored one, and a
                // legacy plain-Base64 value is saved protected.
                existingProfile.SetPassword(profile.GetPassword());
                existingProfile.Language = profile.Language;
                existingProfile.LastUsed = DateTime.Now;

                // Update name if changed
                if (!string.IsNullOrEmpty(profile.ProfileName))
                {
                    existingProfile.ProfileName = profile.ProfileName;
                }
            }
            else
            {
                // Add new
                if (string.IsNullOrEmpty(profile.ProfileName))
                {
                    profile.ProfileName = profile.GenerateDefaultProfileName();
                }
                profile.LastUsed = DateTime.Now;
                profiles.Add(profile);
            }

            SaveCredentials(profiles);
        }

        /// <summary>
        /// Deletes a profile by name
        /// </summary>
        public static void DeleteProfile(string profileName)
        {
            var profiles = LoadCredentials(throwOnError: true);
            // Removes every profile with this name, not just the first.
            profiles.RemoveAll(p => p.ProfileName == profileName);
            SaveCredentials(profiles);
        }

        /// <summary>
        /// Gets a profile by name
        /// </summary>
        public static SAPCredentialProfile FindProfile(string profileName)
        {
            var profiles = LoadCredentials();
            // Returns null when no name matches, and also when the file cannot be read, since
            // errors are swallowed here.
            return profiles.FirstOrDefault(p => p.ProfileName == profileName);
        }
    }
}
