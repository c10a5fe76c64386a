using System;
using System.IO;
using Microsoft.Win32;

namespace SmartPower.Tests
{
    /// <summary>
    /// Removes the settings, licence and usage files and the Group Policy key that the tests write, before and after each test.
    /// </summary>
    public abstract class CleanState : IDisposable
    {
        protected const string PolicyKey = @"Software\Policies\Quaroria Software\SmartPower";

        protected static string DataFile(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\" + name);
        }

        protected CleanState()
        {
            // Runs the same cleanup on construction, so a test starts clean even when an earlier
            // run left files or the key behind.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string name in new[] { "Configuration.xml", "License.lic", "Usage.log" })
                File.Delete(DataFile(name));
            // Passing false keeps a missing key from throwing, just as File.Delete ignores an
            // absent file.
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKey, false);
        }
    }
}
