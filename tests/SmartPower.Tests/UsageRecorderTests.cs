/*
 * Checks that a start/stop pair writes one Uptime line holding two timestamps and that a
 * sleep/wake pair writes a SleepTime line. The log is deleted between the pairs, so the second
 * read holds only the sleep record.
 */
using System.IO;
using SmartPower.Service;
using Xunit;

namespace SmartPower.Tests
{
    public class UsageRecorderTests : CleanState
    {
        [Fact]
        public void UptimeAndSleepPeriodsAreSaved()
        {
            UsageRecorder recorder = new UsageRecorder();

            recorder.ServiceStarted();
            recorder.ServiceStopping();
            string[] uptime = File.ReadAllLines(DataFile("Usage.log"));
            recorder.ComputerSleeping();
            File.Delete(DataFile("Usage.log"));
            recorder.ComputerAwake();
            string[] sleepTime = File.ReadAllLines(DataFile("Usage.log"));

            Assert.Matches(@"^Uptime;\d{4}-\d\d-\d\d \d\d:\d\d:\d\d;\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Assert.Single(uptime));
            Assert.StartsWith("SleepTime;", Assert.Single(sleepTime));
        }
    }
}
