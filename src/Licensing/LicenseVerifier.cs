using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Verifies license JWT-style signatures using the embedded RSA public key (PEM).
    /// The key is parsed from SubjectPublicKeyInfo (-----BEGIN PUBLIC KEY-----) DER data.
    /// </summary>
    public static class LicenseVerifier
    {
        // RSA public key in PEM (SPKI format).
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAqN4SxExNMGdFIkfVI7BG\r\n" +
            "43Dg39aSCWAMTY3zpxjQo+xHfo36C15d6LUK80O/XAxdTKf8FzoRuLOA86odY7BA\r\n" +
            "hkaE0a9OQmXyAijaXYkgmr/oygfGESjvaC37Js4S5IwW87fltYWHl6JTwwvYSu3G\r\n" +
            "8vq4UYAhxAEu9yF5GAf+wQcUeiv5e3Cjn5gRqbF0cZOGCNqD9S6OZ2WJJ/xS76L4\r\n" +
            "Zne+s8tnxFn78grYyEbigyYxFs3X7+QXkL3nJBGRIm7DgiHJWmqpdf5AIhrj4VgK\r\n" +
            "l/CUsWliSMurfz+bWA6YFAILdt0s9W0y2epITXGfvIUHCNUnA8wrhtgPJaom806i\r\n" +
            "GQIDAQAB\r\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Canonicalize JSON: deterministic key ordering and serialization
        /// for cross-platform signature verification.
        /// UTF-16 ordinal key sorting, no whitespace, escaped strings.
        /// </summary>
        public static string Canonicalize(JsonNode node)
        {
            // A null root yields the JSON literal null, the same text written for null children.
            if (node == null) return "null";
            var sb = new StringBuilder();
            AppendCanonical(node, sb);
            return sb.ToString();
        }

        private static void AppendCanonical(JsonNode node, StringBuilder sb)
        {
            if (node == null)
            {
                sb.Append("null");
                return;
            }

            if (node is JsonObject obj)
            {
                sb.Append('{');
                // Keys are sorted with StringComparer.Ordinal, so "Z" sorts before "a". A
                // culture-aware sort could change the signed text between machines.
                var keys = new List<string>();
                foreach (var kvp in obj)
                    keys.Add(kvp.Key);

                // Ordinal = UTF-16 code unit comparison
                keys.Sort(StringComparer.Ordinal);

                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    string k = keys[i];
                    EscapeString(k, sb);
                    sb.Append(':');
                    AppendCanonical(obj[k], sb);
                }
                sb.Append('}');
            }
            else if (node is JsonArray arr)
            {
                sb.Append('[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    AppendCanonical(arr[i], sb);
                }
                sb.Append(']');
            }
            else if (node is JsonValue val)
            {
                // String is tried before double. A parsed integer such as 5 succeeds as double and
                // is written by G17 as "5", so the long branch is reached only for values that are
                // not doubles.
                if (val.TryGetValue<string>(out string str))
                {
                    EscapeString(str ?? "", sb);
                }
                else if (val.TryGetValue<double>(out double dbl))
                {
                    // InvariantCulture G17 gives a round-trip representation
                    sb.Append(dbl.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (val.TryGetValue<bool>(out bool bval))
                {
                    sb.Append(bval ? "true" : "false");
                }
                else if (val.TryGetValue<long>(out long lval))
                {
                    sb.Append(lval.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    // Fallback: use node.ToString()
                    sb.Append(node.ToString());
                }
            }
            else
            {
                // Any other node kind falls back to its own ToString text.
                sb.Append(node.ToString());
            }
        }

        /// <summary>
        /// JSON string escaping:
        /// escapes ", \, \n, \r, \t, and control characters (&lt;0x20) as \uXXXX.
        /// Does NOT escape HTML entities (&lt;, &gt;, &amp;).
        /// </summary>
        private static void EscapeString(string s, StringBuilder sb)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Verifies a JWT-style LicenseToken using the embedded RSA public key.
        /// Signature must be Base64 encoded RSA (SHA256, PKCS#1 v1.5) of the UTF-8 payload string.
        /// </summary>
        public static bool VerifyToken(LicenseToken token)
        {
            if (token?.Payload == null || String.IsNullOrEmpty(token.Signature)) return false;
            string pem = GetPublicKeyPem();
            if (String.IsNullOrEmpty(pem)) return false;
            try
            {
                // Verify the exact raw payload string the server signed when available.
                string payloadString;
                // PayloadRaw is preferred because re-serializing can reorder keys or reformat
                // numbers and break the signature. Canonicalize is used only when PayloadRaw is
                // empty.
                if (!String.IsNullOrEmpty(token.PayloadRaw))
                {
                    payloadString = token.PayloadRaw;
                }
                else
                {
                    // Fallback for tokens without a raw payload.
                    payloadString = Canonicalize(token.Payload);
                }
                byte[] data = Encoding.UTF8.GetBytes(payloadString);
                // Malformed Base64 throws here; the catch below turns it into false.
                byte[] sig = Convert.FromBase64String(token.Signature);
                using (var rsa = LoadPublicKeyFromPem(pem))
                {
                    if (rsa == null) return false;
                    // Verifies an RSA signature with PKCS#1 v1.5 padding over the SHA-256 hash of
                    // the UTF-8 bytes.
                    bool ok = rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                    return ok;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Helper to get the public key PEM for verification (embedded constant PublicKeyPem).
        /// </summary>
        public static string GetPublicKeyPem()
        {
            return PublicKeyPem;
        }

        /// <summary>
        /// Loads an RSA public key from a PEM-formatted string.
        /// </summary>
        internal static RSACryptoServiceProvider LoadPublicKeyFromPem(string pemKey)
        {
            if (String.IsNullOrEmpty(pemKey)) return null;
            // Both marker styles are stripped, but the body is always parsed as SPKI. A bare
            // PKCS#1 RSAPublicKey body fails at the AlgorithmIdentifier step and gives null.
            string base64 = pemKey
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("-----BEGIN RSA PUBLIC KEY-----", "")
                .Replace("-----END RSA PUBLIC KEY-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace(" ", "");
            if (String.IsNullOrEmpty(base64)) return null;
            // This throws on malformed Base64 before the try below; VerifyToken's catch handles
            // it.
            byte[] der = Convert.FromBase64String(base64);
            var rsa = new RSACryptoServiceProvider();
            try
            {
                // Minimal pure-.NET SPKI (X.509 SubjectPublicKeyInfo) parser:
                // SEQUENCE { SEQUENCE { algorithm }, BIT STRING { PKCS#1 RSAPublicKey } }
                // Extract modulus and exponent integers using ASN.1 DER length rules.
                var paramsNullable = TryParseRsaFromSpki(der);
                if (paramsNullable.HasValue)
                {
                    var p = paramsNullable.Value;
                    rsa.ImportParameters(p);
                }
                else
                {
                    return null;
                }
                // The caller owns the returned provider and must dispose it.
                return rsa;
            }
            catch
            {
                rsa.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Parses SubjectPublicKeyInfo (SPKI / X.509) SEQUENCE and extracts the RSA public key
        /// (PKCS#1 ASN.1) integers modulus (n) and exponent (e) without external libraries.
        /// Handles short and long DER lengths.
        /// </summary>
        private static RSAParameters? TryParseRsaFromSpki(byte[] der)
        {
            if (der == null || der.Length < 4) return null;
            int pos = 0;

            // Outer SEQUENCE (SubjectPublicKeyInfo)
            if (!ReadTagLength(der, ref pos, 0x30, out int outerLen)) return null;

            // AlgorithmIdentifier SEQUENCE (skip)
            if (!ReadTagLength(der, ref pos, 0x30, out int algLen)) return null;
            // The algorithm contents are not read; only their length is used to skip past them.
            pos += algLen;

            // BIT STRING containing RSAPublicKey (skip tag/len + optional unused-bits byte)
            if (!ReadTagLength(der, ref pos, 0x03, out int bitLen)) return null;
            // The unused-bits byte is skipped only when it is zero; bitLen is not used further.
            if (pos < der.Length && der[pos] == 0x00) pos++; // skip unused bits octet (0)

            // Inner PKCS#1 RSAPublicKey SEQUENCE { modulus INTEGER, publicExponent INTEGER }
            if (!ReadTagLength(der, ref pos, 0x30, out int rsaLen)) return null;
            // end limits reading to the RSAPublicKey sequence, and the loop stops after the second
            // INTEGER.
            int end = pos + rsaLen;

            // Read two INTEGERs in order: modulus first, then exponent
            byte[] mod = null, exp = null;
            while (pos < der.Length && pos < end)
            {
                if (der[pos] != 0x02) break;
                if (!ReadTagLength(der, ref pos, 0x02, out int len)) break;
                // If len runs past the array, BlockCopy throws, and LoadPublicKeyFromPem's catch
                // returns null.
                byte[] val = new byte[len];
                Buffer.BlockCopy(der, pos, val, 0, len);
                pos += len;
                if (mod == null)
                    mod = val;
                else
                {
                    exp = val;
                    break;
                }
            }
            // Both integers must be present. A leading 0x00 sign byte is then removed from each,
            // since RSAParameters takes unsigned big-endian bytes. For example, a 257-byte modulus
            // of a 2048-bit key becomes 256 bytes.
            if (mod == null || exp == null) return null;

            // Strip leading zero used for positive sign in DER
            if (mod.Length > 0 && mod[0] == 0) { var t = new byte[mod.Length - 1]; Buffer.BlockCopy(mod, 1, t, 0, t.Length); mod = t; }
            if (exp.Length > 0 && exp[0] == 0) { var t = new byte[exp.Length - 1]; Buffer.BlockCopy(exp, 1, t, 0, t.Length); exp = t; }

            return new RSAParameters { Modulus = mod, Exponent = exp };
        }

        /// <summary>
        /// Reads a DER TLV header (tag + length) at the current offset.
        /// Supports short-form lengths (&lt; 128) and long-form (0x80 | n bytes + n length bytes).
        /// </summary>
        private static bool ReadTagLength(byte[] der, ref int offset, int expectedTag, out int length)
        {
            length = 0;
            // The tag byte is consumed even on a mismatch; callers stop parsing on false.
            if (offset >= der.Length || der[offset++] != expectedTag) return false;
            if (offset >= der.Length) return false;
            int first = der[offset++];
            if (first < 0x80)
            {
                length = first;
                return true;
            }
            // Long form: 0x82 0x01 0x0A means two length bytes, giving a length of 0x010A = 266.
            int numBytes = first & 0x7F;
            // More than four length bytes is rejected so the value fits in an int. A bare 0x80
            // gives length 0.
            if (offset + numBytes > der.Length || numBytes > 4) return false;
            for (int i = 0; i < numBytes; i++)
            {
                length = (length << 8) | der[offset++];
            }
            return true;
        }
    }
}
