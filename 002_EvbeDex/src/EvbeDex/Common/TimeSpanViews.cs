/*
 * Three wrappers turn a TimeSpan into a short display string; the span is given directly, as whole
 * seconds, or as stop minus start. The minutes-only and seconds-only views use the current
 * culture's time separator, put a day count in front once the span reaches a day, and show "-"
 * below one minute or one second. The extended view writes labelled units (d, h, m, s) and starts
 * from the largest unit that is nonzero. Its ShowSeconds flag decides whether seconds appear, and
 * the flag is false unless a constructor sets it.
 */
using System;
using System.Globalization;

namespace EvbeDex.Common
{
    public class TimeSpanMinutesOnly
	{
		public TimeSpan ts;
		public TimeSpanMinutesOnly(TimeSpan tsin)
		{
			ts = tsin;
		}

		public TimeSpanMinutesOnly(int seconds)
		{
	        // Seconds above 59 carry over into larger units, so 3700 becomes 1:01:40.
	        ts = new TimeSpan(0,0,seconds);
		}

		public TimeSpanMinutesOnly(DateTime start, DateTime stop)
		{
			ts = stop - start;
		}

		public override string ToString()
		{
            string timespan = DateTimeFormatInfo.CurrentInfo.TimeSeparator;
			// TotalDays is fractional, so exactly 24 hours already takes this branch; Days shows
			// whole days and Hours only the remainder.
			if(ts.TotalDays >= 1)
			{
				// Index 3 is the separator, so 1 day 2 hours 5 minutes prints "1d 2:05" where the
				// separator is ':'.
				return String.Format("{0}d {1:0}{3}{2:00}", ts.Days,ts.Hours,ts.Minutes, timespan);
			}
			else if (ts.TotalMinutes < 1)
			{
				// Negative spans also land here, because their TotalMinutes is below 1.
				return "-";
			}
			else
			{
				// Spans here are under a day, so Hours is the full hour count; 90 minutes prints
				// "1:30".
				return String.Format("{0}{2}{1:00}", ts.Hours,ts.Minutes, timespan);
			}
		}
	}

    public class TimeSpanSecondsOnly
    {
        public TimeSpan ts;

        public TimeSpanSecondsOnly(TimeSpan tsin)
        {
            ts = tsin;
        }

        public TimeSpanSecondsOnly(int seconds)
        {
            ts = new TimeSpan(0, 0, seconds);
        }

        public TimeSpanSecondsOnly(DateTime start, DateTime stop)
        {
            ts = stop - start;
        }

        public override string ToString()
        {
            string timespan = DateTimeFormatInfo.CurrentInfo.TimeSeparator;
            if (ts.TotalDays >= 1)
            {
                // 90061 seconds prints "1d 1:01:01".
                return String.Format("{0}d {1:0}{4}{2:00}{4}{3:00}", ts.Days, ts.Hours, ts.Minutes, ts.Seconds, timespan);
            }               
            else if(ts.TotalSeconds < 1)
            {
                return "-";
            }
            else
            {
				   // Hours are never padded, so 65 seconds prints "0:01:05".
				   return String.Format("{0:0}{3}{1:00}{3}{2:00}", ts.Hours,ts.Minutes,ts.Seconds, timespan);
            }
        }
    }

    /// <summary>
    /// This timespan view is suitable for displaying statistical type information
    /// This uses labels instead of a standard TimeSpan view.
    /// </summary>
    public class TimeSpanExtendedView
    {
        public TimeSpan ts;
        /// <summary>
        /// Defaults to false, which hides seconds.
        /// </summary>
        public bool ShowSeconds;

        public TimeSpanExtendedView(System.TimeSpan tsin)
        {
            ts = tsin;
        }

        public TimeSpanExtendedView(int seconds)
        {
            ts = new TimeSpan(0, 0, seconds);
        }

        public TimeSpanExtendedView(System.DateTime start, System.DateTime stop)
        {
            ts = stop - start;
        }

        public TimeSpanExtendedView(System.TimeSpan tsin, bool showSeconds)
        {
            ts = tsin;
            ShowSeconds = showSeconds;
        }

        public TimeSpanExtendedView(int seconds, bool showSeconds)
        {
            ts = new TimeSpan(0, 0, seconds);
            ShowSeconds = showSeconds;
        }

        public TimeSpanExtendedView(System.DateTime start, System.DateTime stop, bool showSeconds)
        {
            ts = stop - start;
            ShowSeconds = showSeconds;
        }

        public override string ToString()
        {
            // Zero units between the leading unit and the last one are still printed, so 3605
            // seconds gives "1h 0m 5s".
            if (ShowSeconds == true)
            {
                if (ts.TotalDays >= 1)
                {
                    return String.Format("{0}d {1}h {2}m {3}s", ts.Days, ts.Hours, ts.Minutes, ts.Seconds);
                }
                else if (ts.TotalHours >= 1)
                {
                    return String.Format("{0}h {1}m {2}s", ts.Hours, ts.Minutes, ts.Seconds);
                }
                else if (ts.TotalMinutes >= 1)
                {
                    return String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);
                }
                else if (ts.TotalSeconds >= 1)
                {
                    return String.Format("{0}s", ts.Seconds);
                }
                else
                {
                    return "-";
                }
            }
            else
            {
                // Without seconds, anything under a minute shows "-", and 3599 seconds shows
                // "59m".
                if (ts.TotalDays >= 1)
                {
                    return String.Format("{0}d {1}h {2}m", ts.Days, ts.Hours, ts.Minutes);
                }
                else if (ts.TotalHours >= 1)
                {
                    // 3660 seconds prints "1h 1m".
                    return String.Format("{0}h {1}m", ts.Hours, ts.Minutes);
                }
                else if (ts.TotalMinutes >= 1)
                {
                    return String.Format("{0}m", ts.Minutes);
                }
                else
                {
                    return "-";
                }
            }
        }
    }
}
