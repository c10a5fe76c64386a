using System;

namespace SmartPower.Shared.Settings
{
    /// <summary>
    /// A time of day held as minutes since midnight, with no date or seconds. Equality, ordering
    /// and hashing use the minute count only.
    /// </summary>
    public class Time
    {
        private int _totalMinutes = 0;

        /// <summary>
        /// Initializes a zero-length Time object.
        /// </summary>
        /// <remarks>Ex: new Time();</remarks>
        public Time()
        {
        }

        /// <summary>
        /// Initializes a Time object based on the specified DateTime object. Seconds and milliseconds are not included.
        /// </summary>
        /// <remarks>Ex: new Time(DateTime.Now);</remarks>
        public Time(DateTime dateTime)
        {
            // Seconds are dropped: 14:30:59 becomes 870.
            this._totalMinutes = dateTime.Hour * 60 + dateTime.Minute;
        }

        /// <summary>
        /// Initializes a Time object based on specified hours and minutes.
        /// </summary>
        /// <remarks>Ex: new Time(14, 30);</remarks>
        public Time(int hours, int minutes)
        {
            // Not range-checked, unlike the setters. Time(14, 30) gives 870.
            this._totalMinutes = (hours * 60) + minutes;
        }

        /// <summary>
        /// Initializes a Time object based on the specified string. Format in string must be exactly as xx:yy.
        /// </summary>
        /// <remarks>Ex: new Time("14:30");</remarks>
        public Time(string time)
        {
            // Requires exactly two characters on each side of the colon, so "9:30" is rejected.
            // Non-digits still make int.Parse throw FormatException.
            if (time.Length != 5 || time.Substring(2, 1) != ":")
                throw new InvalidProgramException("Time string not in the format xx:yy");

            this._totalMinutes = (int.Parse(time.Substring(0, 2)) * 60) + int.Parse(time.Substring(3, 2));
        }

        /// <summary>
        /// Specifies the time in total minutes passed since midnight.
        /// </summary>
        public int TotalMinutes
        {
            get { return this._totalMinutes; }
            set
            {
                // Only the upper bound is checked. 1439 is 23:59.
                if (value >= 1440)
                    throw new InvalidOperationException("Total minutes cannot be larger than 1439.");

                this._totalMinutes = value;
            }
        }

        /// <summary>
        /// Specifies the number of hours passed since midnight. The bigger this value, the later in the day the time is.
        /// </summary>
        public int Hours
        {
            get { return this._totalMinutes / 60; }
            set
            {
                if (value < 0 || value > 23)
                    throw new InvalidOperationException("Hours must be between 0 and 23.");

                // Keeps the minute part: 14:30 with Hours = 9 becomes 09:30, which is 570.
                int minutes = this._totalMinutes % 60;
                this._totalMinutes = (value * 60) + minutes;
            }
        }

        /// <summary>
        /// Specifies the number of minutes passed since midnight.
        /// </summary>
        public int Minutes
        {
            get { return (this._totalMinutes % 60); }
            set
            {
                if (value < 0 || value > 59)
                    throw new InvalidOperationException("Minutes must be between 0 and 59.");

                int hours = this._totalMinutes / 60;
                this._totalMinutes = hours * 60 + value;
            }
        }

        public override string ToString()
        {
            int hours = this._totalMinutes / 60;
            int minutes = this._totalMinutes % 60;
            // Zero-padded "HH:mm", the only form Time(string) accepts, so saved times parse back.
            return hours.ToString("00") + ":" + minutes.ToString("00");
        }

        public DateTime ToDateTime()
        {
            // Combines the time with today's date, giving a local time.
            return DateTime.Parse(DateTime.Today.ToString("yyyy-MM-dd") + " " + this.ToString());
        }

        public static Time Now
        {
            get
            {
                return new Time(DateTime.Now);
            }
        }

        public static bool operator >(Time x, Time y)
        {
            return (x.TotalMinutes > y.TotalMinutes);
        }

        public static bool operator <(Time x, Time y)
        {
            return (x.TotalMinutes < y.TotalMinutes);
        }

        public static bool operator >=(Time x, Time y)
        {
            return (x.TotalMinutes >= y.TotalMinutes);
        }

        public static bool operator <=(Time x, Time y)
        {
            return (x.TotalMinutes <= y.TotalMinutes);
        }

        public static bool operator ==(Time x, Time y)
        {
            return (x.TotalMinutes == y.TotalMinutes);
        }

        public static bool operator !=(Time x, Time y)
        {
            return !(x.TotalMinutes == y.TotalMinutes);
        }

        public override bool Equals(object obj)
        {
            return this == ((Time)obj);
        }

        public override int GetHashCode()
        {
            // Equal minute counts give equal hashes, consistent with ==.
            return this._totalMinutes;
        }
    }
}
