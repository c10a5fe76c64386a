/*
 * Describes a recurring schedule made of a set of weekdays stored as bit flags, a start and end
 * Time, a wake-up flag and a text tag. GetFriendlyDays turns the day set into a short label, and
 * GetDay maps a DateTime onto one flag.
 */
using System;

namespace SmartPower.Shared.Settings
{
    public class Schedule
    {
        /// <summary>
        /// Each day is a distinct power of two, so any mix of days fits in one value, and None (0)
        /// means no day is chosen.
        /// </summary>
        [Flags]
        public enum DaysOfWeek
        {
            None = 0,
            Monday = 1,
            Tuesday = 2,
            Wednesday = 4,
            Thursday = 8,
            Friday = 16,
            Saturday = 32,
            Sunday = 64
        }

        public DaysOfWeek Days { get; set; }

        public Time StartTime { get; set; }

        public Time EndTime { get; set; }

        public bool WakeUp { get; set; }

        public string SetBy { get; set; }

        public Schedule(DaysOfWeek days, Time startTime, Time endTime, bool wakeUp, string setBy)
        {
            Days = days;
            StartTime = startTime;
            EndTime = endTime;
            WakeUp = wakeUp;
            SetBy = setBy;
        }

        /// <summary>
        /// Provides a friendly representation of the schedule days.
        /// </summary>
        public string GetFriendlyDays()
        {
            // The test needs exact equality, so Saturday plus Sunday plus any other day falls
            // through to the abbreviated list.
            if (Days == (DaysOfWeek.Saturday | DaysOfWeek.Sunday))
                return "Weekends";

            if (Days == (DaysOfWeek.Monday | DaysOfWeek.Tuesday | DaysOfWeek.Wednesday | DaysOfWeek.Thursday | DaysOfWeek.Friday))
                return "Weekdays";

            if (Days == (DaysOfWeek.Monday | DaysOfWeek.Tuesday | DaysOfWeek.Wednesday | DaysOfWeek.Thursday | DaysOfWeek.Friday | DaysOfWeek.Saturday | DaysOfWeek.Sunday))
                return "Every day";

            // On a flags value, enum ToString joins the set names with ", ". For example, Monday |
            // Wednesday gives "Monday, Wednesday", which the loop trims to "Mon, Wed".
            string[] days = Days.ToString().Split(new string[] { ", " }, StringSplitOptions.None);
            for (int i = 0; i < days.Length; i++)
                days[i] = days[i].Substring(0, 3);

            return string.Join(", ", days);
        }

        /// <summary>
        /// Provides a DaysOfWeek representation of a DateTime object.
        /// </summary>
        public static DaysOfWeek GetDay(DateTime date)
        {
            // The flag values differ from System.DayOfWeek numbering (Sunday is 0 there and 64
            // here), so each day is mapped explicitly rather than cast.
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    return DaysOfWeek.Monday;
                case DayOfWeek.Tuesday:
                    return DaysOfWeek.Tuesday;
                case DayOfWeek.Wednesday:
                    return DaysOfWeek.Wednesday;
                case DayOfWeek.Thursday:
                    return DaysOfWeek.Thursday;
                case DayOfWeek.Friday:
                    return DaysOfWeek.Friday;
                case DayOfWeek.Saturday:
                    return DaysOfWeek.Saturday;
                case DayOfWeek.Sunday:
                    return DaysOfWeek.Sunday;
                default:
                    throw new System.Exception();
            }
        }

        public override string ToString()
        {
            // Fields are separated by "; ", and a null SetBy shows up as empty text at the end.
            return this.Days.ToString() + "; " + this.StartTime.ToString() + "; " + this.EndTime.ToString() + "; " + this.WakeUp.ToString() + "; " + this.SetBy;
        }
    }
}
