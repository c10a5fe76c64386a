/*
 * Tests how the license type is chosen: with no key outside a domain it is Free; a key with an
 * invented signature or an installed junk key gives Unknown; inside a domain with no key a
 * thirty-day trial applies, dated from a MachineID registry value. The domain name is changed
 * through libc's setdomainname, so the trial test needs a host where that call is permitted.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SmartPower.Shared.Settings;
using Xunit;

namespace SmartPower.Tests
{
    public class UserLicenseTests : CleanState
    {
        [DllImport("libc")]
        static extern int setdomainname(string name, int length);

        [Fact]
        public void NoKeyOutsideADomainIsFree()
        {
            UserLicense license = new UserLicense();

            Assert.Equal(LicenseType.Free, license.LicenseType);
            Assert.True(license.IsValid);
            Assert.Equal("Free for personal use", license.FriendlyLicenseType);
        }

        [Fact]
        public void KeyWithoutAValidSignatureIsUnknown()
        {
            // The key has the expected field layout but an invented signature, so it must not be
            // accepted.
            string unsigned = Convert.ToBase64String(Encoding.ASCII.GetBytes("CommercialFull|Name|name@example.com|5|" + Convert.ToBase64String(new byte[128])));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue("LicenseKey", unsigned);
            }
            Assert.Equal(LicenseType.Unknown, new UserLicense().LicenseType);
            // The policy key is removed before the file-based case, so only the installed license
            // file is left to read.
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKey);

            // InstallLicense reports success even for text that is not a license; the license is
            // only judged when a UserLicense is built.
            Assert.True(UserLicense.InstallLicense("not a license"));
            UserLicense license = new UserLicense();
            Assert.Equal(LicenseType.Unknown, license.LicenseType);
            Assert.False(license.IsValid);
            Assert.Equal("Unknown or invalid", license.FriendlyLicenseType);

            // After the file is deleted, the same instance reports Free.
            Assert.True(license.DeleteLicense());
            Assert.False(File.Exists(DataFile("License.lic")));
            Assert.Equal(LicenseType.Free, license.LicenseType);
        }

        [Fact]
        public void NoKeyInADomainIsATrialKeptInTheRegistryForThirtyDays()
        {
            const string trialKey = @"SOFTWARE\Quaroria Software\SmartPower";
            // The current MachineID is saved first so the finally block can put it back.
            object machineId = Registry.LocalMachine.CreateSubKey(trialKey).GetValue("MachineID");
            // 15 is the length of "smartpower.test"; a return value of 0 means the call succeeded.
            Assert.Equal(0, setdomainname("smartpower.test", 15));
            try
            {
                // Removing MachineID makes the license start a new trial, shown as day 1 of 30.
                Registry.LocalMachine.CreateSubKey(trialKey).DeleteValue("MachineID", false);
                UserLicense license = new UserLicense();
                Assert.Equal(LicenseType.CommercialTrial, license.LicenseType);
                Assert.True(license.IsValid);
                Assert.Equal("Commercial trial (Day 1 of 30)", license.FriendlyLicenseType);

                // The 16-character date text encodes to 24 Base64 characters ending in "==";
                // Substring(0, 22) drops that padding. The date is 40 days back, so the 30-day
                // trial has expired.
                string started40DaysAgo = Convert.ToBase64String(Encoding.ASCII.GetBytes(DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd HH:mm"))).Substring(0, 22);
                Registry.LocalMachine.CreateSubKey(trialKey).SetValue("MachineID", started40DaysAgo);
                license = new UserLicense();
                Assert.Equal(DateTime.Today.AddDays(-40), license.TrialStartDate);
                Assert.False(license.IsValid);
            }
            finally
            {
                // "(none)" (6 characters) is the value Linux reports when no domain name is set.
                setdomainname("(none)", 6);
                // The earlier MachineID is restored if there was one, otherwise the test's value
                // is removed.
                if (machineId == null)
                    Registry.LocalMachine.CreateSubKey(trialKey).DeleteValue("MachineID", false);
                else
                    Registry.LocalMachine.CreateSubKey(trialKey).SetValue("MachineID", machineId);
            }
        }
    }
}
