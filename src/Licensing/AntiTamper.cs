using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Basic anti-tamper checks:
    /// 1) Debugger detection (defense in depth)
    /// 2) Executable hash verification
    /// </summary>
    public static class AntiTamper
    {
        // If the value is not a lowercase hex string, verification is skipped.
        private static readonly string ExpectedHash = "ba3d48325482108a3f2f2bd038f05189cba9d49254b20663888512f9e996af4d";

        /// <summary>
        /// Ends the process through FailFast when a debugger is attached or the file hash differs.
        /// Any exception while hashing lets startup continue.
        /// </summary>
        public static void Check()
        {
            if (Debugger.IsAttached)
            {
                Environment.FailFast("Debugger detected");
            }

            if (!IsLowerHex(ExpectedHash))
            {
                // Fallback sentinel (or invalid value): skip enforcement.
                return;
            }

            try
            {
                string exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    return;
                }

                byte[] bytes = File.ReadAllBytes(exePath);

                // To keep the expected hash embedded in the IL constant stable,
                // ignore the embedded UTF-16 copy when computing the hash.
                byte[] expectedBytes = Encoding.Unicode.GetBytes(ExpectedHash);
                // The filler is the same length as the embedded UTF-16 copy, so BlockCopy
                // overwrites exactly that span and the file length stays the same.
                byte[] zeroFill = Encoding.Unicode.GetBytes(new string('X', ExpectedHash.Length));
                // Only the first occurrence is masked. If the string is not found, the raw bytes
                // are hashed.
                int idx = IndexOf(bytes, expectedBytes);
                if (idx >= 0)
                {
                    Buffer.BlockCopy(zeroFill, 0, bytes, idx, zeroFill.Length);
                }

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hashBytes = sha.ComputeHash(bytes);
                    // Bytes 0xAB 0x01 become "AB-01", then "ab01". A SHA-256 hash gives 64
                    // characters.
                    string actual = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

                    if (!string.Equals(actual, ExpectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        Environment.FailFast("Tampering detected");
                    }
                }
            }
            catch
            {
                // Silent failover: never block app startup due to unexpected IO/security errors.
            }
        }

        private static bool IsLowerHex(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;

            foreach (char c in s)
            {
                bool isDigit = c >= '0' && c <= '9';
                bool isHexLower = c >= 'a' && c <= 'f';
                if (!isDigit && !isHexLower)
                    return false;
            }

            return true;
        }

        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            // An empty needle matches at offset 0.
            if (needle.Length == 0)
                return 0;

            // This is negative when the needle is longer than the haystack, so the loop never runs
            // and -1 is returned.
            int max = haystack.Length - needle.Length;
            for (int i = 0; i <= max; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                    return i;
            }

            return -1;
        }
    }
}
