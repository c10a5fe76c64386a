/*
 * Tests Schedule's day names, its text form and day lookup, and Time's parsing, minute count,
 * comparisons and validation. The assembly attribute turns off parallel runs for every test class,
 * since several of them share the same data files and registry keys.
 */
using System;
using SmartPower.Shared.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartPower.Tests
{
    public class ScheduleTests
    {
        [Fact]
        public void ScheduleNamesItsDaysAndTimes()
        {
            Schedule schedule = new Schedule(Schedule.DaysOfWeek.Monday | Schedule.DaysOfWeek.Wednesday, new Time("08:05"), new Time(17, 30), true, "SmartPower");

            Assert.Equal("Mon, Wed", schedule.GetFriendlyDays());
            Assert.Equal("Monday, Wednesday; 08:05; 17:30; True; SmartPower", schedule.ToString());
            // 9 December 2026 falls on a Wednesday.
            Assert.Equal(Schedule.DaysOfWeek.Wednesday, Schedule.GetDay(new DateTime(2026, 12, 9)));
            schedule.Days = Schedule.DaysOfWeek.Saturday | Schedule.DaysOfWeek.Sunday;
            // Saturday plus Sunday together is expected to be shown as "Weekends" instead of
            // listing both days.
            Assert.Equal("Weekends", schedule.GetFriendlyDays());
        }

        [Fact]
        public void TimeParsesComparesAndConverts()
        {
            Time time = new Time("14:30");

            // 14 × 60 + 30 gives 870 minutes.
            Assert.Equal(870, time.TotalMinutes);
            Assert.Equal("14:30", time.ToString());
            Assert.Equal(DateTime.Today.AddHours(14.5), time.ToDateTime());
            Assert.True(new Time(9, 5) < time && time <= new Time(14, 30) && time == new Time("14:30"));
            // Text without a colon is expected to be rejected with InvalidProgramException.
            Assert.Throws<InvalidProgramException>(() => new Time("1430"));
            // Setting Hours to 24 is expected to throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => time.Hours = 24);
        }
    }
}
