/*
 * Checks RSA SHA-256 signatures on license payloads, using the PEM key supplied by
 * LicenseVerifier. VerifySignature checks any payload against a key passed in. Validate also
 * parses the payload and requires it to be unrevoked, unexpired, bound to this device and issued
 * within five minutes. Any exception yields false.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SAPMassUploader.Licensing
{
	public static class LicenseValidator
	{
		private static string GetPublicKey() => LicenseVerifier.GetPublicKeyPem();

		private static RSACryptoServiceProvider LoadPublicKeyFromPem(string pemKey)
		{
			return LicenseVerifier.LoadPublicKeyFromPem(pemKey);
		}

		public static bool VerifySignature(string payloadJson, string signatureBase64, string publicKey)
		{
			if (string.IsNullOrEmpty(payloadJson) || string.IsNullOrEmpty(signatureBase64) || string.IsNullOrEmpty(publicKey))
				return false;

			try
			{
				// Keys stored with literal backslash-n sequences, as in JSON or configuration
				// strings, get real line breaks before PEM parsing.
				string processedKey = publicKey.Replace("\\n", "\n");
				using (var rsa = LoadPublicKeyFromPem(processedKey))
				{
					if (rsa == null) return false;

					byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
					byte[] signatureBytes = Convert.FromBase64String(signatureBase64);

					return rsa.VerifyData(
						payloadBytes,
						CryptoConfig.MapNameToOID("SHA256"),
						signatureBytes);
				}
			}
			catch
			{
				return false;
			}
		}

		public static bool Validate(LicenseServerResponse response)
		{
			if (response == null || string.IsNullOrEmpty(response.Payload) || string.IsNullOrEmpty(response.Signature))
				return false;

			try
			{
				string publicKeyPEM = GetPublicKey();
				if (string.IsNullOrEmpty(publicKeyPEM))
					return false;

				// 1. Verify Signature
				using (var rsa = LoadPublicKeyFromPem(publicKeyPEM))
				{
					if (rsa == null) return false;

					byte[] payloadBytes = Encoding.UTF8.GetBytes(response.Payload);
					// A signature that is not valid Base64 throws FormatException, which the catch
					// turns into false.
					byte[] signatureBytes = Convert.FromBase64String(response.Signature);

					bool isValid = rsa.VerifyData(
						payloadBytes, 
						CryptoConfig.MapNameToOID("SHA256"), 
						signatureBytes);

					if (!isValid) return false;
				}

				// 2. Parse Payload
				var serializer = new JavaScriptSerializer();
				var payload = serializer.Deserialize<LicensePayload>(response.Payload);

				if (payload == null) return false;

				// 3. Basic Checks (The server already did these, but we double-check)
				if (payload.IsRevoked) return false;
				// Expiration and IssuedAt are compared with UtcNow, so they must hold UTC values;
				// e.g. a payload issued six minutes ago fails the freshness check below even if it
				// has not expired.
				if (payload.Expiration < DateTime.UtcNow) return false;
				// Compares against DeviceFingerprint.Get, the MachineGuid-based hash, not
				// DeviceHelper.GenerateDeviceHash, so the payload must carry that form.
				if (payload.DeviceHash != DeviceFingerprint.Get()) return false; // Device lock check

				// Anti-replay check: The payload must have been generated recently (within 5 mins)
				if ((DateTime.UtcNow - payload.IssuedAt).TotalMinutes > 5) return false;

				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
