/*
 * Collects machine-state signals: the latest user-input time, per-interface network throughput,
 * overall CPU load, whether a process is running and whether a host answers a ping. The
 * constructor opens a named-pipe WCF host around a ProbeCommunication built with this instance.
 * Network averaging is stateful: SetNetworkInterfaces resets three dictionaries keyed by interface
 * name, then repeated ReadNetworkInterfaces calls turn successive raw byte totals into
 * bytes-per-second averages that GetNetworkUsage returns. Every step reports through the Debug
 * event, and Dispose closes the host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.ServiceModel;
namespace SmartPower.Service
{
    class Probe : IDisposable
    {
        ProbeCommunication _probeCommunication;
        ServiceHost _probeCommunicationServiceHost;
        /// <summary>
        /// Starts with an empty delegate so Debug can be raised without a null check even when no
        /// handler is attached.
        /// </summary>
        public event EventHandler<DebugEventArgs> Debug = new EventHandler<DebugEventArgs>(delegate { });
        DateTime _lastUserInput = DateTime.MinValue;
        /// <summary>
        /// Holds every configured interface name. A value stays null until two successful readings
        /// yield an average, and is reset to null when a reading goes backwards.
        /// </summary>
        Dictionary<string, Double?> _networkUsageAverage = new Dictionary<string, Double?>();
        Dictionary<string, Int64> _networkUsageRunningTotal = new Dictionary<string, Int64>();
        Dictionary<string, DateTime> _networkUsageSampleTime = new Dictionary<string, DateTime>();

        public Probe()
        {
            _probeCommunication = new ProbeCommunication(this);
            // The host serves this single ProbeCommunication object, and the "Probe" endpoint
            // below is added relative to this base address. Because Open runs in the constructor,
            // a failure to open surfaces as a failed construction.
            _probeCommunicationServiceHost = new ServiceHost(_probeCommunication, new Uri("net.pipe://localhost/QuaroriaSoftware/SmartPower"));
            _probeCommunicationServiceHost.AddServiceEndpoint(typeof(Shared.Contracts.IProbeCommunication), new NetNamedPipeBinding(), "Probe");
            _probeCommunicationServiceHost.Open();
        }

        public DateTime LastUserInput
        {
            get { return _lastUserInput; }
        }

        public void SetLastUserInput(DateTime dateTime, string userName)
        {
            // Only moves forward: an earlier or equal timestamp from any user is ignored, so the
            // newest report wins.
            if (dateTime > _lastUserInput)
            {
                _lastUserInput = dateTime;
                Debug(this, new DebugEventArgs("Last activity (" + userName + ") updated to: " + _lastUserInput.ToString("yyyy-MM-dd HH:mm:ss")));
            }
        }

        public void SetNetworkInterfaces(String[] networkInterfaces)
        {
            // Clearing all three dictionaries makes the next read store a fresh first sample. A
            // duplicate name in the array makes Add throw.
            _networkUsageAverage.Clear();
            _networkUsageRunningTotal.Clear();
            _networkUsageSampleTime.Clear();

            Debug(this, new DebugEventArgs("Setting up " + networkInterfaces.Length + " network interface(s)"));

            foreach (String networkInterface in networkInterfaces)
            {
                _networkUsageAverage.Add(networkInterface, null);
            }
        }

        public void ReadNetworkInterfaces()
        {
            // Iterates over a copied array of keys because the loop assigns into
            // _networkUsageAverage, which would invalidate a live enumeration of its Keys.
            foreach (String networkInterface in _networkUsageAverage.Keys.ToArray())
            {
                Debug(this, new DebugEventArgs("Reading network usage on " + networkInterface));

                Int64? total = GetNetworkCurrentTotal(networkInterface);

                // A failed read drops the stored sample, so the next success becomes a new
                // baseline instead of averaging across the gap. The previous average is left
                // unchanged.
                if (!total.HasValue)
                {
                    _networkUsageRunningTotal.Remove(networkInterface);
                    _networkUsageSampleTime.Remove(networkInterface);
                    continue;
                }

                DateTime now = DateTime.Now;

                if (_networkUsageRunningTotal.ContainsKey(networkInterface))
                {
                    // A smaller total clears the average, but the new total still becomes the
                    // baseline below.
                    if (total < _networkUsageRunningTotal[networkInterface] && total.HasValue)
                    {
                        Debug(this, new DebugEventArgs("Reading has moved backwards. Resetting reading"));
                        _networkUsageAverage[networkInterface] = null;
                    }
                    else
                    {
                        Double secondsElapsed = now.Subtract(_networkUsageSampleTime[networkInterface]).TotalSeconds;
                        Int64 difference = total.Value - _networkUsageRunningTotal[networkInterface];
                        // Example: totals of 1,000,000 and then 4,000,000 read 10 seconds apart
                        // give 3,000,000 / 10 = 300,000 B/sec.
                        Double average = difference / secondsElapsed;

                        Debug(this, new DebugEventArgs("Seconds since last reading: " + secondsElapsed));
                        Debug(this, new DebugEventArgs("Bytes difference: " + difference.ToString("#,##0")));
                        Debug(this, new DebugEventArgs("Calculated average: " + average.ToString("#,##0") + " B/sec"));

                        _networkUsageAverage[networkInterface] = average;
                    }

                    _networkUsageRunningTotal[networkInterface] = total.Value;
                    _networkUsageSampleTime[networkInterface] = now;
                }
                else
                {
                    Debug(this, new DebugEventArgs("Storing first reading"));
                    _networkUsageRunningTotal.Add(networkInterface, total.Value);
                    _networkUsageSampleTime.Add(networkInterface, now);
                }
            }
        }

        public Double? GetNetworkUsage(String networkInterface)
        {
            // Throws KeyNotFoundException for a name not passed to SetNetworkInterfaces, and
            // returns null before two readings.
            return _networkUsageAverage[networkInterface];
        }

        Int64? GetNetworkCurrentTotal(string networkInterface)
        {
            try
            {
                using (PerformanceCounter counter = new PerformanceCounter("Network Interface", "Bytes Total/sec", networkInterface))
                {
                    // For this per-second counter, RawValue is a cumulative byte count rather than
                    // a rate, which is why ReadNetworkInterfaces differences successive values.
                    Int64 result = counter.RawValue;
                    Debug(this, new DebugEventArgs("Raw value: " + result.ToString("#,##0")));
                    return result;
                }
            }
            catch (Exception exception)
            {
                // Any failure, such as an unknown instance name, becomes null, which
                // ReadNetworkInterfaces treats as a missing sample.
                Debug(this, new DebugEventArgs("Exception while sampling: " + exception.Message));
                return null;
            }
        }

        public bool IsClientOnline(string hostnameOrIp)
        {
            using (var ping = new Ping())
            {
                try
                {
                    Debug(this, new DebugEventArgs("Pinging: " + hostnameOrIp));
                    // Uses a one-second timeout, a 32-byte payload, a TTL of 128 and no
                    // fragmentation.
                    PingReply pingResult = ping.Send(hostnameOrIp, 1000, Encoding.ASCII.GetBytes(new string('a', 32)), new PingOptions(128, true));

                    return pingResult.Status == IPStatus.Success;
                }
                catch
                {
                    // Any exception, for example an unresolvable host name, counts as offline.
                    return false;
                }
            }
        }

        public bool IsCpuUsageAboveThreshold(int threshold)
        {
            const int seconds = 3;

            float cpuCounter = 0;
            float cpuTotal = 0;

            using (PerformanceCounter pcCpuLoad = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                // The first NextValue call only primes the counter and returns 0. The loop
                // therefore blocks about three seconds and averages three one-second samples.
                pcCpuLoad.NextValue();

                for (int i = 0; i < seconds; i++)
                {
                    Thread.Sleep(1000);
                    cpuCounter = pcCpuLoad.NextValue();
                    cpuTotal += cpuCounter;
                    Debug(this, new DebugEventArgs("Sampled: " + cpuCounter.ToString() + "%"));
                }

                // Example: samples of 40, 55 and 70 total 165, giving an average of 55. With a
                // threshold of 55 the method returns false, because the average must be strictly
                // greater.
                Int32 average = (Int32)Math.Round(cpuTotal / seconds, 0);
                Debug(this, new DebugEventArgs("Average value: " + average + "%"));

                return (average > threshold);
            }
        }

        public bool IsProcessRunning(string processName)
        {
            Debug(this, new DebugEventArgs("Looking for process: " + processName));
            // Process names are matched without an extension, and any match counts as running.
            return Process.GetProcessesByName(processName).Length > 0;
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_probeCommunicationServiceHost != null)
            {
                try
                {
                    // Exceptions from Close are swallowed so that Dispose never throws.
                    _probeCommunicationServiceHost.Close();
                }
                catch { }
            }
        }

        #endregion
    }
}
