using System.Net.Http;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Optional outbound HTTP proxy settings for license requests.
    /// </summary>
    public sealed class LicenseProxySettings
    {
        public LicenseProxyMode Mode { get; set; }
        /// <summary>
        /// Defaults to 8080; Host has no default.
        /// </summary>
        public int Port { get; set; } = 8080;
        public string Host { get; set; }
        /// <summary>Use the current Windows credentials with the proxy.</summary>
        public bool UseDefaultCredentials { get; set; } = true;
        public bool AuthenticationRequired { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
