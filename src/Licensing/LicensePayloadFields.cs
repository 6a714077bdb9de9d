/*
 * Collects string constants for license payload work: mostly camelCase field keys, plus two fixed
 * values to compare against and two PascalCase key spellings.
 */
namespace SAPMassUploader.Licensing
{
    public static class LicensePayloadFields
    {
        public const string ExpiresAt = "expiresAt";
        public const string Status = "status";
        public const string DeviceLimit = "deviceLimit";
        public const string LicenseType = "licenseType";
        public const string Features = "features";
        public const string LicenseKey = "licenseKey";
        public const string DeviceHash = "deviceHash";
        public const string IssuedAt = "issuedAt";
        public const string IsRevoked = "isRevoked";
        public const string IsTrial = "isTrial";
        public const string TrialDays = "trialDays";
        /// <summary>
        /// Holds the same text as LicenseType, so either constant reads or writes the same key.
        /// </summary>
        public const string LicenseTypeValue = "licenseType";
        public const string RowLimitRetryErrors = "rowLimitRetryErrors";
        public const string StatusActive = "Active";
        public const string LicenseTypeTrial = "trial";
        /// <summary>
        /// These PascalCase keys differ from ExpiresAt and Status because default .NET string
        /// equality is case-sensitive.
        /// </summary>
        public const string ExpirationPascal = "Expiration";
        public const string StatusPascal = "Status";
    }
}
