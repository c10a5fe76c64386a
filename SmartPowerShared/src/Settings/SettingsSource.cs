/*
 * Records whether loaded settings came from defaults, Group Policy or file.
 */
namespace SmartPower.Shared.Settings
{
    public enum SettingsSource
    {
        Defaults,
        GroupPolicy,
        File
    }
}
