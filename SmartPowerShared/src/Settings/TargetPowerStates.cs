/*
 * Power states the settings can name as the shutdown target.
 */
namespace SmartPower.Shared.Settings
{
    public enum TargetPowerStates
    {
        Suspend,
        Hibernate,
        Shutdown
    }
}
