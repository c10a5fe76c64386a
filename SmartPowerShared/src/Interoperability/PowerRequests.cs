/*
 * Bundles three flags for display power, system power and away mode, fixed at construction because
 * the fields are readonly.
 */
namespace SmartPower.Shared.Interoperability
{
    public class PowerRequests
    {
        public readonly bool DisplayPower;
        public readonly bool SystemPower;
        public readonly bool AwayMode;

        public PowerRequests(bool displayPower, bool systemPower, bool awayMode)
        {
            DisplayPower = displayPower;
            SystemPower = systemPower;
            AwayMode = awayMode;
        }
    }
}
