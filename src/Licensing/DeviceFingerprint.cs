/*
 * Derives a device identifier from the Windows MachineGuid registry value, or from machine name
 * plus user name when that value is empty. It returns the SHA-256 of that text as lowercase hex.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SAPMassUploader.Licensing
{
    public static class DeviceFingerprint
    {
        public static string Get()
        {
            var machineGuid = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography",
                "MachineGuid",
                "")?.ToString() ?? "";

            if (string.IsNullOrEmpty(machineGuid))
            {
                // Fallback if Registry fails (though it shouldn't on Windows)
                machineGuid = Environment.MachineName + Environment.UserName;
            }

            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(machineGuid);
                var hash = sha256.ComputeHash(bytes);
                // BitConverter gives "AB-CD-..." pairs; removing dashes and lowercasing yields a
                // fixed 64-character hex string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
