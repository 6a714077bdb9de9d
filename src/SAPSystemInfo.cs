/*
 * Holds a SAP system's name, description and whether it uses password login. It renders these for
 * display with a localized label for the login type.
 */
namespace SAPMassUploader
{
    /// <summary>
    /// Метаданные SAP-системы.
    /// </summary>
    public class SAPSystemInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool RequiresPassword { get; set; }

        public override string ToString()
        {
            string authType = RequiresPassword ? Localization.Get("SapSystemPasswordLogin") : Localization.Get("SapSystemSSO");
            return $"{Description} - {Name} {authType}";
        }
    }
}
