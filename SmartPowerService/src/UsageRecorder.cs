/*
 * Records alternating uptime and sleep periods from service and power events, appending each
 * finished period to a shared usage log as a kind;start;end line. ServiceStarted and ComputerAwake
 * open an uptime period; ServiceStopping and ComputerSleeping close it, and ComputerAwake also
 * closes the sleep period. Regular Heartbeat calls catch gaps when no event arrived.
 */
using System;
using System.IO;
using SmartPower.Shared.Settings;

namespace SmartPower.Service
{
    class UsageRecorder
    {
        private DateTime _uptimeStart;
        private DateTime _sleepTimeStart;
        private DateTime _expectedWakeTime;
        private DateTime _lastHeartbeat;


        public void ServiceStarted()
        {
            _uptimeStart = DateTime.Now;
            _lastHeartbeat = DateTime.Now;
        }


        public void ServiceStopping()
        {
            SaveUptimeUsage(_uptimeStart, DateTime.Now);
        }


        /// <summary>
        /// Ends the current uptime period now, then remembers when sleep began and when waking is
        /// expected.
        /// </summary>
        public void ComputerSleeping(DateTime expectedWakeTime)
        {
            SaveUptimeUsage(_uptimeStart, DateTime.Now);

            _sleepTimeStart = DateTime.Now;
            _expectedWakeTime = expectedWakeTime;
        }


        public void ComputerSleeping()
        {
            // MaxValue is never reached, so ComputerAwake ends this sleep at the actual wake time.
            ComputerSleeping(DateTime.MaxValue);
        }


        public void ComputerAwake()
        {
            if (DateTime.Now >= _expectedWakeTime)
            {
                // A wake under ten minutes past the expected time keeps the actual time; a wake 30
                // minutes late ends the sleep at the expected time instead.
                if (DateTime.Now.Subtract(_expectedWakeTime).TotalMinutes < 10)
                {
                    // trust clock
                    SaveSleepTimeUsage(_sleepTimeStart, DateTime.Now);
                }
                else
                {
                    SaveSleepTimeUsage(_sleepTimeStart, _expectedWakeTime);
                }
            }
            else
            {
                // Indication of going in and out of hibernation, e.g. closing lid
                SaveSleepTimeUsage(_sleepTimeStart, DateTime.Now);
            }

            _uptimeStart = DateTime.Now;
            _lastHeartbeat = DateTime.Now;
        }


        public void Heartbeat()
        {
            // A gap over five minutes ends uptime at the last heartbeat: heartbeats at 10:00 and
            // 10:20 record uptime up to 10:00 and restart it at 10:20.
            if (DateTime.Now.Subtract(_lastHeartbeat).TotalMinutes > 5)
            {
                SaveUptimeUsage(_uptimeStart, _lastHeartbeat);
                _uptimeStart = DateTime.Now;
            }

            _lastHeartbeat = DateTime.Now;
        }


        private void SaveUptimeUsage(DateTime startTime, DateTime endTime)
        {
            UserSettings.CreateProgramDataFolder();
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\Usage.log"), "Uptime;" + startTime.ToString("yyyy-MM-dd HH:mm:ss") + ";" + endTime.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
        }


        private void SaveSleepTimeUsage(DateTime startTime, DateTime endTime)
        {
            UserSettings.CreateProgramDataFolder();
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\Usage.log"), "SleepTime;" + startTime.ToString("yyyy-MM-dd HH:mm:ss") + ";" + endTime.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
        }
    }
}
