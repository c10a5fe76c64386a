using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SmartPower.Shared
{
    public static class Utility
    {
        /// <summary>
        /// Returns counter instance names in alphabetical order.
        /// </summary>
        public static IEnumerable<string> GetNetworkInterfaceInstanceNames()
        {
            // Windows Vista returns a list of network interfaces that
            // contains Teredo Tunneling and ISATAP instances which is not a physical device
            List<string> instanceNames = new List<string>();
            foreach (string instanceName in new PerformanceCounterCategory("Network Interface").GetInstanceNames().OrderBy(x => x))
            {
                // The match is case-sensitive and only excludes ISATAP instances whose names begin
                // with "isatap.".
                if (instanceName != "Teredo Tunneling Pseudo-Interface" && !instanceName.StartsWith("isatap."))
                    instanceNames.Add(instanceName);
            }

            return instanceNames;
        }
    }
}
