/*
 * Holds an enabled flag, a name and an integer threshold, all set only through the constructor
 * because each setter is private.
 */
namespace SmartPower.Shared.Settings
{
    public class NetworkInterface
    {
        public bool Enabled { get; private set; }
        public string Name { get; private set; }
        public int Threshold { get; private set; }

        public NetworkInterface(bool enabled, string name, int threshold)
        {
            Enabled = enabled;
            Name = name;
            Threshold = threshold;
        }
    }
}
