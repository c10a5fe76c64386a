/*
 * xUnit tests for Probe, each with a fresh probe that Dispose releases after the test. They cover
 * user input arriving through ProbeCommunication, network usage on the loopback interface "lo",
 * client reachability, CPU load and process lookup. The tests need a host with an "lo" interface
 * and a "sleep" program.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SmartPower.Service;
using SmartPower.Shared;
using SmartPower.Shared.Contracts;
using Xunit;

namespace SmartPower.Tests
{
    public class ProbeTests : IDisposable
    {
        readonly Probe _probe = new Probe();

        public void Dispose()
        {
            _probe.Dispose();
        }

        [Fact]
        public void UserInputThroughProbeCommunicationOnlyMovesForward()
        {
            IProbeCommunication communication = new ProbeCommunication(_probe);
            DateTime input = new DateTime(2026, 12, 11, 9, 0, 0);

            communication.SetLastUserInput(input, "alice");
            // A report five minutes earlier, from another user, must not replace the later time,
            // so LastUserInput stays at 09:00.
            communication.SetLastUserInput(input.AddMinutes(-5), "bob");

            Assert.Equal(input, _probe.LastUserInput);
        }

        [Fact]
        public void NetworkUsageIsAveragedFromTheSecondReading()
        {
            Assert.Contains("lo", Utility.GetNetworkInterfaceInstanceNames());
            _probe.SetNetworkInterfaces(new[] { "lo" });

            _probe.ReadNetworkInterfaces();
            // With only one reading there is no usage figure yet, so the result is null.
            Assert.Null(_probe.GetNetworkUsage("lo"));

            Assert.True(_probe.IsClientOnline("127.0.0.1"));
            _probe.ReadNetworkInterfaces();
            Assert.True(_probe.GetNetworkUsage("lo") > 0);
        }

        [Fact]
        public void ClientIsOnlineOnlyWhenItAnswers()
        {
            Assert.True(_probe.IsClientOnline("localhost"));
            // Names under the reserved .invalid domain never resolve, so this client can never
            // answer.
            Assert.False(_probe.IsClientOnline("smartpower.invalid"));
        }

        [Fact]
        public void CpuUsageIsAboveThresholdWhileACoreIsBusy()
        {
            bool busy = true;
            // The spinning thread keeps one core busy while the probe samples CPU usage against a
            // 10 percent threshold.
            Thread spinner = new Thread(() => { while (busy) { } });
            spinner.Start();
            try
            {
                Assert.True(_probe.IsCpuUsageAboveThreshold(10));
            }
            finally
            {
                busy = false;
                spinner.Join();
            }
        }

        [Fact]
        public void ProcessIsFoundByName()
        {
            using (Process sleep = Process.Start("sleep", "30"))
            {
                Assert.True(_probe.IsProcessRunning("sleep"));
                // Killing the process before the using block ends keeps it from running on for its
                // full 30 seconds after the test.
                sleep.Kill();
            }
            Assert.False(_probe.IsProcessRunning("smartpower-no-such-process"));
        }
    }
}
