/*
 * License kinds the license check reports, including Unknown for unrecognised keys.
 */
namespace SmartPower.Shared.Settings
{
    public enum LicenseType
    {
        Unknown,
        Free,
        CommercialFull,
        CommercialLimited,
        CommercialTrial
    }
}
