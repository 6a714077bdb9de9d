/*
 * Defines two license proxy modes, System and Custom, with System as zero.
 */
namespace SAPMassUploader.Licensing
{
    public enum LicenseProxyMode
    {
        System,
        Custom,
    }
}
