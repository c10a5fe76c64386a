/*
 * Internal source of a license key string for the license check.
 */
namespace SmartPower.Shared.Settings
{
    internal interface ILicenseKeyProvider
    {
        string GetLicenseKey();
    }
}
