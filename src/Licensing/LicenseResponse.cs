using System;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Result from license validation API. Valid true + PayloadJson + Signature.
    /// </summary>
    public class LicenseResponse
    {
        /// <summary>
        /// Valid alone is not enough: ValidateOnlineAsync also needs non-empty PayloadJson and
        /// Signature.
        /// </summary>
        public bool Valid { get; set; }
        public string PayloadJson { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// License server response structure (from API).
    /// </summary>
    public class LicenseServerResponse
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// License payload contents.
    /// </summary>
    public class LicensePayload
    {
        public string LicenseKey { get; set; }
        public string DeviceHash { get; set; }
        public DateTime Expiration { get; set; }
        public DateTime IssuedAt { get; set; }
        public bool IsRevoked { get; set; }
    }
}
