/*
 * Produces a stable device hash from several hardware and OS identifiers, cached per user so
 * repeat calls can skip the slow WMI queries. GenerateDeviceHash first computes a cheap marker
 * from MachineGuid, ProductId and the host name. If the cache file holds the same marker, the
 * stored hash is returned; otherwise ComputeFreshDeviceHash gathers the signals and hashes them,
 * and the result is written back with the marker. Every probe and cache step swallows its own
 * exceptions, so an unavailable source only drops that one component instead of failing the call.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Text.Json;

namespace SAPMassUploader.Licensing
{
	public static class DeviceHelper
	{
		private const string AppName = "SAPMassUploader";
		private const string DeviceHashCacheFileName = "device.hash";

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern bool GetVolumeInformation(
			string rootPathName,
			StringBuilder volumeNameBuffer,
			int volumeNameSize,
			out uint volumeSerialNumber,
			out uint maximumComponentLength,
			out uint fileSystemFlags,
			StringBuilder fileSystemNameBuffer,
			int fileSystemNameSize);

		// Values that must never be used as a raw fingerprint component
		private static readonly string[] _invalidSerials =
		{
			"To Be Filled By O.E.M.",
			"Default string",
			"0", "None", "N/A", "Not Specified", "System Serial Number",
			"OEM", "OEMID", "00000000", "0000000000000000", "INVALID", ""
		};

		/// <summary>
		/// Returns false for null, blank or any placeholder in _invalidSerials, compared after
		/// trimming and ignoring case, so " default STRING " is rejected.
		/// </summary>
		private static bool IsValidSerial(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return false;
			foreach (var invalid in _invalidSerials)
				if (string.Equals(s.Trim(), invalid, StringComparison.OrdinalIgnoreCase))
					return false;
			return true;
		}

		public static string GenerateDeviceHash()
		{
			try
			{
				// The marker is recomputed on every call, so a change in MachineGuid, ProductId or
				// machine name makes the cached entry a miss and forces a fresh hash.
				var marker = BuildMachineMarker();
				if (TryReadCachedHash(marker, out var cachedHash))
					return cachedHash;

				var freshHash = ComputeFreshDeviceHash();
				TryWriteCachedHash(marker, freshHash);
				return freshHash;
			}
			catch
			{
				// Ultimate fallback – shouldn't happen, but guarantees we always return something
				return ComputeFreshDeviceHash();
			}
		}

		/// <summary>
		/// Each component carries a tag such as "BIOS:" so values from different sources cannot
		/// collide, and the probes run in a fixed order, so the same readings produce the same
		/// joined string and hash.
		/// </summary>
		private static string ComputeFreshDeviceHash()
		{
			var signals = new List<string>();

			try
			{
				var machineGuid = Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography",
					"MachineGuid",
					"")?.ToString();
				if (!string.IsNullOrWhiteSpace(machineGuid))
					signals.Add("MGUID:" + machineGuid.Trim());
			}
			catch { }

			try
			{
				using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
				{
					foreach (ManagementObject obj in s.Get())
					{
						var val = obj["SerialNumber"]?.ToString()?.Trim();
						// Only the first WMI row is examined; a placeholder serial there drops the
						// BIOS component rather than trying later rows.
						if (!IsValidSerial(val)) break;
						signals.Add("BIOS:" + val);
						break;
					}
				}
			}
			catch { }

			try
			{
				using (var s = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
				{
					foreach (ManagementObject obj in s.Get())
					{
						var val = obj["ProcessorId"]?.ToString()?.Trim();
						if (!IsValidSerial(val)) break;
						signals.Add("CPU:" + val);
						break;
					}
				}
			}
			catch { }

			try
			{
				// The root of the system folder, e.g. "C:\" for C:\Windows\System32, is the volume
				// whose serial is read.
				var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
				if (!string.IsNullOrEmpty(systemDrive))
				{
					uint serialNum, maxCompLen, fsFlags;
					var volName = new StringBuilder(261);
					var fsName = new StringBuilder(261);
					// The serial is formatted as eight uppercase hex digits, e.g. 305419896
					// becomes "12345678".
					if (GetVolumeInformation(systemDrive, volName, 261, out serialNum, out maxCompLen, out fsFlags, fsName, 261))
						signals.Add("VOL:" + serialNum.ToString("X8"));
				}
			}
			catch { }

			try
			{
				using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
				{
					foreach (ManagementObject obj in s.Get())
					{
						var val = obj["SerialNumber"]?.ToString()?.Trim();
						if (!IsValidSerial(val)) break;
						signals.Add("MB:" + val);
						break;
					}
				}
			}
			catch { }

			try
			{
				using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
				{
					foreach (ManagementObject obj in s.Get())
					{
						var val = obj["SerialNumber"]?.ToString()?.Trim();
						// Unlike the other probes, disk rows are scanned until the first valid
						// serial, so a placeholder on the first drive does not drop the component.
						if (IsValidSerial(val))
						{
							signals.Add("DISK:" + val);
							break;
						}
					}
				}
			}
			catch { }

			try
			{
				var productId = Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
					"ProductId", "")?.ToString()?.Trim();
				if (!string.IsNullOrWhiteSpace(productId))
					signals.Add("PID:" + productId);
			}
			catch { }

			try
			{
				// Translating the local "Administrator" account to a SID and taking
				// AccountDomainSid gives the machine's account domain SID; if the name does not
				// resolve, Translate throws and only this component is lost.
				var adminSid = new NTAccount("Administrator")
					.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
				if (adminSid != null)
				{
					var domainSid = adminSid.AccountDomainSid;
					if (domainSid != null)
						signals.Add("SID:" + domainSid.Value);
				}
			}
			catch { }

			// With fewer than three signals, host and user domain names are appended, e.g. only
			// MachineGuid and the volume serial found gives four components.
			if (signals.Count < 3)
			{
				signals.Add("HOST:" + Environment.MachineName);
				try { signals.Add("USER:" + Environment.UserDomainName); } catch { }
			}

			var combinedIdentity = string.Join("|", signals);
			LicenseLogger.Log($"  DeviceFingerprint components ({signals.Count}): {combinedIdentity}");

			using (var sha256 = SHA256.Create())
			{
				var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedIdentity));
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}

		private static string GetCachePath()
		{
			var folder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				AppName);
			return Path.Combine(folder, DeviceHashCacheFileName);
		}

		/// <summary>
		/// Uses only registry reads and the machine name, so the cache can be checked without WMI;
		/// missing values still contribute their tags, e.g. "MGUID:|PID:|HOST:PC1".
		/// </summary>
		private static string BuildMachineMarker()
		{
			string machineGuid = null;
			string productId = null;
			try
			{
				machineGuid = Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography",
					"MachineGuid",
					"")?.ToString()?.Trim();
			}
			catch { }

			try
			{
				productId = Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
					"ProductId", "")?.ToString()?.Trim();
			}
			catch { }

			var raw = "MGUID:" + (machineGuid ?? "") + "|PID:" + (productId ?? "") + "|HOST:" + Environment.MachineName;
			using (var sha256 = SHA256.Create())
			{
				var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}

		private static bool TryReadCachedHash(string marker, out string hash)
		{
			hash = null;
			try
			{
				var cachePath = GetCachePath();
				if (!File.Exists(cachePath)) return false;

				var json = File.ReadAllText(cachePath, Encoding.UTF8);
				if (string.IsNullOrWhiteSpace(json)) return false;

				var cfg = JsonSerializer.Deserialize<DeviceHashCacheEntry>(json);
				// An entry missing either field counts as a miss, and any IO or JSON exception
				// also returns false, so an unreadable file just leads to recomputation.
				if (cfg == null || string.IsNullOrWhiteSpace(cfg.DeviceHash) || string.IsNullOrWhiteSpace(cfg.MachineMarker))
					return false;

				if (!string.Equals(cfg.MachineMarker, marker, StringComparison.OrdinalIgnoreCase))
					return false;

				hash = cfg.DeviceHash.Trim().ToLowerInvariant();
				return hash.Length > 0;
			}
			catch
			{
				return false;
			}
		}

		private static void TryWriteCachedHash(string marker, string hash)
		{
			try
			{
				// Nothing is written for a blank marker or hash; the folder under roaming
				// application data is created on first write and the file is overwritten each
				// time.
				if (string.IsNullOrWhiteSpace(marker) || string.IsNullOrWhiteSpace(hash)) return;

				var path = GetCachePath();
				var dir = Path.GetDirectoryName(path);
				if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
					Directory.CreateDirectory(dir);

				var payload = new DeviceHashCacheEntry
				{
					MachineMarker = marker,
					DeviceHash = hash.Trim().ToLowerInvariant()
				};
				var json = JsonSerializer.Serialize(payload);
				File.WriteAllText(path, json, Encoding.UTF8);
			}
			catch
			{
				// Cache failures should never break validation.
			}
		}

		/// <summary>
		/// JSON shape of the cache file, serialized with the property names MachineMarker and
		/// DeviceHash.
		/// </summary>
		private sealed class DeviceHashCacheEntry
		{
			public string MachineMarker { get; set; }
			public string DeviceHash { get; set; }
		}
	}
}
