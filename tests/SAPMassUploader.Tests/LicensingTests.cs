/*
 * Tests the licensing parts. LicenseFileStorage must save a token and load it back. LicensePolicy
 * must accept a payload only when it is active, unexpired, not revoked and bound to the given
 * device. Signature checks must accept only the signer's key over the unchanged payload. For that
 * test, the signer's public key is turned into PEM by hand-built DER.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using SAPMassUploader.Licensing;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class LicensingTests
    {
        private const string Device = "device-hash-1";

        /// <summary>
        /// The defaults describe a valid license for Device that expires in 30 days; each argument
        /// breaks one condition. For example, expiresInDays: -1 puts expiresAt one day in the past,
        /// written in round-trip "o" format.
        /// </summary>
        private static JsonObject Payload(string status = "Active", double expiresInDays = 30, bool revoked = false, string device = Device)
        {
            return new JsonObject
            {
                ["licenseKey"] = "KEY-1",
                ["status"] = status,
                ["expiresAt"] = DateTime.UtcNow.AddDays(expiresInDays).ToString("o"),
                ["isRevoked"] = revoked,
                ["deviceHash"] = device
            };
        }

        [Fact]
        public void LicenseFileStorage_SaveThenTryLoadGivesTheLicenseBack_AndMissingFileIsFalse()
        {
            using (new TestFiles())
            {
                Assert.False(LicenseFileStorage.TryLoad(out _));

                var validated = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
                string raw = Payload().ToJsonString();
                LicenseFileStorage.Save(new LicenseFile
                {
                    Token = new LicenseToken { Payload = JsonNode.Parse(raw) as JsonObject, PayloadRaw = raw, Signature = "c2ln", KeyId = "k1" },
                    LastOnlineValidation = validated
                });

                Assert.True(LicenseFileStorage.TryLoad(out LicenseFile loaded));
                // PayloadRaw must come back verbatim, and the parsed Payload must serialize to the
                // same text.
                Assert.Equal(raw, loaded.Token.PayloadRaw);
                Assert.Equal(raw, loaded.Token.Payload.ToJsonString());
                Assert.Equal(("c2ln", "k1"), (loaded.Token.Signature, loaded.Token.KeyId));
                // Compared in UTC, so a value loaded back as local time still matches.
                Assert.Equal(validated, loaded.LastOnlineValidation.Value.ToUniversalTime());

                LicenseFileStorage.Delete();
                Assert.False(LicenseFileStorage.TryLoad(out _));
            }
        }

        [Fact]
        public void IsPayloadValid_RefusesExpiredRevokedOtherDeviceAndInactive()
        {
            var policy = new LicensePolicy(new ConfigurationBuilder().Build());

            Assert.True(policy.IsPayloadValid(Payload(), Device));
            Assert.False(policy.IsPayloadValid(Payload(expiresInDays: -1), Device));
            Assert.False(policy.IsPayloadValid(Payload(revoked: true), Device));
            Assert.False(policy.IsPayloadValid(Payload(), "another-device"));
            Assert.False(policy.IsPayloadValid(Payload(status: "Suspended"), Device));
        }

        [Fact]
        public void Signature_OnlyTheSigningKeyVerifiesTheUntouchedPayload()
        {
            using (var signer = new RSACryptoServiceProvider(2048))
            using (var forger = new RSACryptoServiceProvider(2048))
            {
                string payload = Payload().ToJsonString();
                // Both keys sign the same UTF-8 bytes with SHA-256; only the signer's public key
                // is exported.
                string signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
                string forged = Convert.ToBase64String(forger.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
                string signerPem = ToPem(signer.ExportParameters(false));

                Assert.True(LicenseValidator.VerifySignature(payload, signature, signerPem));
                // Each of these must fail: a payload with one key changed, a signature from the
                // other key, or a check against LicenseVerifier's own public key.
                Assert.False(LicenseValidator.VerifySignature(payload.Replace("KEY-1", "KEY-2"), signature, signerPem));
                Assert.False(LicenseValidator.VerifySignature(payload, forged, signerPem));
                Assert.False(LicenseValidator.VerifySignature(payload, forged, LicenseVerifier.GetPublicKeyPem()));
                Assert.False(LicenseVerifier.VerifyToken(new LicenseToken { Payload = Payload(), PayloadRaw = payload, Signature = forged }));
            }
        }

        // SubjectPublicKeyInfo { AlgorithmIdentifier rsaEncryption, BIT STRING { RSAPublicKey { n, e } } } as PEM.
        private static string ToPem(RSAParameters p)
        {
            // DER INTEGER is signed, so Unsigned prefixes a zero byte when the first byte has its
            // top bit set.
            byte[] rsaKey = Der(0x30, Der(0x02, Unsigned(p.Modulus)).Concat(Der(0x02, Unsigned(p.Exponent))).ToArray());
            byte[] algorithm = Der(0x30, new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 });
            // The BIT STRING content starts with a zero byte, the count of unused bits.
            byte[] spki = Der(0x30, algorithm.Concat(Der(0x03, new byte[] { 0 }.Concat(rsaKey).ToArray())).ToArray());
            return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki) + "\n-----END PUBLIC KEY-----";
        }

        /// <summary>
        /// Example: a 2048-bit modulus has 256 bytes, the first at 0x80 or above, so it becomes 257
        /// bytes. A first byte below 0x80 leaves the array unchanged.
        /// </summary>
        private static byte[] Unsigned(byte[] value) => value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value;

        private static byte[] Der(byte tag, byte[] content)
        {
            var bytes = new List<byte> { tag };
            // Lengths below 0x80 take one byte. Longer ones use 0x82 plus two big-endian bytes, so
            // at most 65535 bytes can be encoded. Example: the 257-byte modulus gives 02 82 01 01
            // followed by its bytes.
            if (content.Length < 0x80)
                bytes.Add((byte)content.Length);
            else
            {
                bytes.Add(0x82);
                bytes.Add((byte)(content.Length >> 8));
                bytes.Add((byte)content.Length);
            }
            bytes.AddRange(content);
            return bytes.ToArray();
        }
    }
}
