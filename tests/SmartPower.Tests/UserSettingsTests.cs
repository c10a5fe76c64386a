/*
 * Tests how UserSettings loads from Group Policy registry values, from the XML configuration file
 * and from defaults, collecting every LoadError message for the assertions. Policy values are
 * expected to win only when the policy is switched on and a usable first power-state priority is
 * present; otherwise loading falls back to the file, and a malformed file falls back to defaults.
 * The base class removes the file and the policy key before and after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SmartPower.Shared.Interoperability;
using SmartPower.Shared.Settings;
using Xunit;

namespace SmartPower.Tests
{
    public class UserSettingsTests : CleanState
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so messages never carry over between tests.
        /// </summary>
        readonly List<string> _loadErrors = new List<string>();

        UserSettings Load()
        {
            UserSettings settings = new UserSettings();
            // The handler is attached before LoadSettings, so errors raised during the load are
            // captured.
            settings.LoadError += (sender, e) => _loadErrors.Add(e.Message);
            settings.LoadSettings();
            return settings;
        }

        [Fact]
        public void GroupPolicyFallsThroughPrioritiesAndReportsBadValues()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue("ConfigureWithGroupPolicy", 1);
                key.SetValue("TargetPowerStatePriority1", "Suspend");
                key.SetValue("TargetPowerStatePriority2", "Shutdown");
                // This third priority is expected to be reported as invalid and replaced with
                // "Disable".
                key.SetValue("TargetPowerStatePriority3", "Hibernate");
                // 99 lies outside the allowed range of 3 to 60, so GraceTime is expected to stay
                // at 5.
                key.SetValue("GraceTime", 99);
                // A string where a DWORD is expected is reported, and the user rule ends up off.
                key.SetValue("StayOnForActiveUsers", "10");
                key.SetValue("StayOnForDevices", "server1, 127.0.0.1,");
                // The Schedule01 values describe one Monday schedule from 08:00 to 17:30.
                key.SetValue("Schedule01DayMon", 1);
                key.SetValue("Schedule01StartHour", 8);
                key.SetValue("Schedule01StartMinute", 0);
                key.SetValue("Schedule01EndHour", 17);
                key.SetValue("Schedule01EndMinute", 30);
                key.SetValue("WriteDebugLog", 1);
            }

            UserSettings settings = Load();

            Assert.Equal(SettingsSource.GroupPolicy, settings.SettingsSource);
            // The first priority applies when this machine allows suspend; otherwise the second,
            // Shutdown, is expected.
            Assert.Equal(Interop.IsSuspendAllowed() ? TargetPowerStates.Suspend : TargetPowerStates.Shutdown, settings.TargetPowerState);
            Assert.Equal(new[] {
                "TargetPowerStatePriority3 has invalid value. Defaulting to \"Disable\".",
                "Value of 99 for GraceTime was outside allowed range of 3 to 60.",
                "Value of StayOnForActiveUsers was not DWORD."
            }, _loadErrors);
            Assert.Equal(5, settings.GraceTime);
            Assert.False(settings.StayOnForUsers);
            Assert.True(settings.StayOnForClients);
            Assert.Equal(new[] { "server1", "127.0.0.1" }, settings.Clients);
            Assert.Equal("Monday; 08:00; 17:30; False; SmartPower", settings.Schedules.Single().ToString());
            Assert.True(settings.Debug);
        }

        [Fact]
        public void GroupPolicyWithoutTargetPowerStateFallsBackToTheFile()
        {
            // A default file is saved first so that rejected policy settings have a file to fall
            // back on.
            new UserSettings().SaveSettingsToDisk();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue("ConfigureWithGroupPolicy", 1);
            }

            Assert.Equal(SettingsSource.File, Load().SettingsSource);
            Assert.Equal(new[] { "TargetPowerStatePriority1 missing or contains invalid value." }, _loadErrors);
        }

        [Fact]
        public void ConfigurationFileIsSavedAndLoadedBack()
        {
            // With no file on disk, the date is DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, new UserSettings().GetLastModifiedDateFromDisk());
            UserSettings saved = new UserSettings();
            saved.TargetPowerState = TargetPowerStates.Shutdown;
            saved.AutoReloadSettings = true;
            saved.StayOnForClients = true;
            saved.Clients.Add("127.0.0.1");
            saved.NetworkInterfaces.Add(new NetworkInterface(true, "lo", 100));
            saved.Processes.Add("sleep");

            Assert.True(saved.SaveSettingsToDisk());
            UserSettings loaded = Load();

            Assert.Equal(SettingsSource.File, loaded.SettingsSource);
            Assert.Equal(File.GetLastWriteTime(DataFile("Configuration.xml")), loaded.GetLastModifiedDateFromDisk());
            Assert.Equal(TargetPowerStates.Shutdown, loaded.TargetPowerState);
            // StayOnForUsers is on and StayOnForProcesses is off because those are the defaults of
            // a new UserSettings, and they survive the round trip; the process list is saved while
            // its rule stays off.
            Assert.True(loaded.AutoReloadSettings && loaded.StayOnForClients && loaded.StayOnForUsers && !loaded.StayOnForProcesses);
            Assert.Equal(new[] { "127.0.0.1" }, loaded.Clients);
            Assert.Equal("lo 100", string.Join(" ", loaded.NetworkInterfaces.Select(x => x.Name + " " + x.Threshold)));
            Assert.Equal(new[] { "sleep" }, loaded.Processes);
            // The single schedule a new UserSettings holds also survives the round trip.
            Assert.Equal(saved.Schedules.Single().ToString(), loaded.Schedules.Single().ToString());
            Assert.Empty(_loadErrors);
        }

        [Fact]
        public void OlderConfigurationFileWithoutNewerElementsLoads()
        {
            UserSettings.CreateProgramDataFolder();
            // This file has no element for the user rule, yet it still loads from File and the
            // user rule keeps its default of on.
            File.WriteAllText(DataFile("Configuration.xml"), "<smartpower enabled=\"True\" target-power-state=\"Shutdown\" grace-time=\"5\" debug=\"False\">"
                + "<schedules enabled=\"True\" /><clients enabled=\"True\"><client>127.0.0.1</client></clients>"
                + "<network enabled=\"False\" adaptor=\"lo\" usage-minimum=\"0\" /><cpu enabled=\"False\" usage-minimum=\"10\" />"
                + "<processes enabled=\"False\" /></smartpower>");

            UserSettings settings = Load();

            Assert.Equal(SettingsSource.File, settings.SettingsSource);
            Assert.Equal(new[] { "127.0.0.1" }, settings.Clients);
            Assert.True(settings.StayOnForUsers);
        }

        [Fact]
        public void BrokenConfigurationFileGivesTheDefaults()
        {
            UserSettings.CreateProgramDataFolder();
            // The root element is never closed and "maybe" is not a boolean, so loading is
            // expected to fall back to defaults: one every-day schedule and the user rule on.
            File.WriteAllText(DataFile("Configuration.xml"), "<smartpower enabled=\"maybe\">");

            UserSettings settings = Load();

            Assert.Equal(SettingsSource.Defaults, settings.SettingsSource);
            Assert.Equal("Every day", settings.Schedules.Single().GetFriendlyDays());
            Assert.True(settings.StayOnForUsers);
        }
    }
}
