/*
 * Runs the service's start and stop in-process, with no settings, license or usage files and no
 * policy key at the start, and checks its console output and usage log. A nested subclass reaches
 * the protected OnStart and OnStop, captures the console, and waits for the first timer tick
 * before stopping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SmartPower.Service;
using SmartPower.Shared.Settings;
using Xunit;

namespace SmartPower.Tests
{
    public class SmartPowerServiceTests : CleanState
    {
        class StartedService : SmartPowerService
        {
            public string StartAndStop()
            {
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    OnStart(null);
                    // Polls up to 100 times, 100 ms apart (about 10 seconds), until Check prints
                    // its summary line or OnStart reports an invalid license.
                    for (int i = 0; i < 100 && !output.ToString().Contains("target power state") && !output.ToString().Contains("not monitoring"); i++)
                        Thread.Sleep(100);
                    OnStop();
                }
                finally
                {
                    // The finally puts the real console back even if start or stop throws, so
                    // later tests still write to it.
                    Console.SetOut(console);
                }
                return output.ToString();
            }
        }

        [Fact]
        public void CheckNamesTheRuleThatKeepsTheComputerOn()
        {
            UserSettings settings = new UserSettings();
            settings.StayOnForUsers = false;
            settings.StayOnForProcesses = true;
            settings.Processes.Add("sleep");
            // The saved file makes the service load from File, with the process rule on and the
            // user rule off.
            settings.SaveSettingsToDisk();

            using (Process sleep = Process.Start("sleep", "30"))
            {
                string output = new StartedService().StartAndStop();
                sleep.Kill();

                Assert.Contains("Settings loaded from: File", output);
                // The schedule rule is expected to be active too, coming from the schedule a new
                // UserSettings saves by default.
                Assert.Contains("Staying on for: schedules, processes (target power state: ", output);
            }
            // Starting and stopping the service leaves a usage log whose first record is an Uptime
            // entry.
            Assert.StartsWith("Uptime;", File.ReadAllText(DataFile("Usage.log")));
        }

        [Fact]
        public void InvalidLicenseMeansNoMonitoring()
        {
            UserLicense.InstallLicense("not a license");

            string output = new StartedService().StartAndStop();

            Assert.Contains("License: Unknown or invalid", output);
            Assert.DoesNotContain("Settings loaded", output);
            // OnStart returns before calling ServiceStarted, so no usage log is written.
            Assert.False(File.Exists(DataFile("Usage.log")));
        }
    }
}
