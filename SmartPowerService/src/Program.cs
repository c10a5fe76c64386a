/*
 * Entry point that hands the SmartPower service to the Windows service host.
 */
using System.ServiceProcess;

namespace SmartPower.Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new SmartPowerService());
        }
    }
}
