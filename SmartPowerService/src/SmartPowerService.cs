/*
 * Runs a Windows service that first checks the license and then, once a minute, evaluates the
 * stay-on rules and prints which of them are active. OnStart builds the settings and probe, loads
 * settings and starts the timer, and each tick runs Check. Check records a heartbeat, reloads
 * settings when the file's modification date has changed, then tests schedules, users, clients,
 * network, CPU and processes. Check and OnStop share the settings, probe and usage recorder under
 * a lock on the instance. A null timer tells OnPowerEvent and OnStop that OnStart stopped early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using SmartPower.Shared.Settings;

namespace SmartPower.Service
{
    class SmartPowerService : ServiceBase
    {
        UserSettings _settings;
        /// <summary>
        /// Modification date seen at the last load; Check compares the disk's date with it and
        /// reloads only when they differ.
        /// </summary>
        DateTime _settingsLastModified;
        Probe _probe;
        UsageRecorder _usageRecorder = new UsageRecorder();
        Timer _timer;

        public SmartPowerService()
        {
            ServiceName = "SmartPower";
            // Without this flag the service host never calls OnPowerEvent.
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            UserLicense license = new UserLicense();
            Console.WriteLine("License: " + license.FriendlyLicenseType);
            if (!license.IsValid)
            {
                Console.WriteLine("License is not valid; not monitoring");
                // Returning here leaves _timer null, so power events and stop do nothing and no
                // usage record is written.
                return;
            }

            _settings = new UserSettings();
            _settings.LoadError += (sender, e) => Console.WriteLine("Settings load error: " + e.Message);
            _probe = new Probe();
            // The handler reads _settings each time it fires, so a later reload that changes Debug
            // takes effect without rewiring.
            _probe.Debug += (sender, e) => { if (_settings.Debug) Console.WriteLine(e.Message); };
            LoadSettings();

            _usageRecorder.ServiceStarted();
            // Due time 0 runs the first Check at once, then every 60000 ms (one minute); callbacks
            // run on pool threads, hence the lock in Check.
            _timer = new Timer(delegate { Check(); }, null, 0, 60000);
        }

        void LoadSettings()
        {
            // The date is read before the load, so a write that lands during the load gives a
            // newer date on disk and triggers another reload on the next tick.
            _settingsLastModified = _settings.GetLastModifiedDateFromDisk();
            _settings.LoadSettings();
            Console.WriteLine("Settings loaded from: " + _settings.SettingsSource);
            // Only enabled interface names go to the probe, matching the Enabled test in the
            // network rule below.
            _probe.SetNetworkInterfaces(_settings.NetworkInterfaces.Where(x => x.Enabled).Select(x => x.Name).ToArray());
        }

        void Check()
        {
            lock (this)
            {
                _usageRecorder.Heartbeat();

                if (_settings.AutoReloadSettings && _settings.GetLastModifiedDateFromDisk() != _settingsLastModified)
                    LoadSettings();

                // When disabled, the heartbeat and the reload check above still run, so turning
                // the service back on in the file takes effect on a later tick.
                if (!_settings.Enabled)
                    return;

                _probe.ReadNetworkInterfaces();

                List<string> activeRules = new List<string>();
                Schedule.DaysOfWeek today = Schedule.GetDay(DateTime.Now);
                Time now = Time.Now;

                // Today must be among the schedule's day flags and now must lie within start..end
                // inclusive; a Monday 08:00–17:30 schedule matches at 17:30 but not at 17:31, and
                // a schedule whose start is later than its end matches no time.
                if (_settings.StayOnForSchedules && _settings.Schedules.Any(x => (x.Days & today) != 0 && x.StartTime <= now && now <= x.EndTime))
                    activeRules.Add("schedules");

                // The timeout is in minutes: with a timeout of 5, input 4.5 minutes ago keeps the
                // computer on and input exactly 5 minutes ago does not.
                if (_settings.StayOnForUsers && DateTime.Now.Subtract(_probe.LastUserInput).TotalMinutes < _settings.UserIdleTimeout)
                    activeRules.Add("users");

                if (_settings.StayOnForClients && _settings.Clients.Any(x => _probe.IsClientOnline(x)))
                    activeRules.Add("clients");

                // GetNetworkUsage can return null before two readings exist, and a lifted
                // comparison with null is false, so such an interface does not count.
                if (_settings.StayOnForNetwork && _settings.NetworkInterfaces.Any(x => x.Enabled && _probe.GetNetworkUsage(x.Name) > x.Threshold))
                    activeRules.Add("network");

                if (_settings.StayOnForCpu && _probe.IsCpuUsageAboveThreshold(_settings.CpuUsageMinimum))
                    activeRules.Add("cpu");

                if (_settings.StayOnForProcesses && _settings.Processes.Any(x => _probe.IsProcessRunning(x)))
                    activeRules.Add("processes");

                // The verdict and target power state are only written to the console here.
                Console.WriteLine((activeRules.Count > 0 ? "Staying on for: " + string.Join(", ", activeRules) : "Inactive") + " (target power state: " + _settings.TargetPowerState + ")");
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // A null timer means OnStart returned on an invalid license, so there is nothing to
            // record; true does not object to the event.
            if (_timer == null)
                return true;

            if (powerStatus == PowerBroadcastStatus.Suspend)
                _usageRecorder.ComputerSleeping();
            else if (powerStatus == PowerBroadcastStatus.ResumeSuspend || powerStatus == PowerBroadcastStatus.ResumeAutomatic)
                _usageRecorder.ComputerAwake();

            return true;
        }

        protected override void OnStop()
        {
            if (_timer == null)
                return;

            // Disposing the timer first stops further ticks from being scheduled, and the lock
            // then waits for a Check already inside it before the recorder and probe shut down.
            _timer.Dispose();
            lock (this)
            {
                _usageRecorder.ServiceStopping();
                _probe.Dispose();
            }
        }
    }
}
