using System;

namespace EvbeDex.Standards.Calendaring
{
	/// <summary>
	/// Memo containing a simple TimePeriod object
	/// </summary>
	[Serializable()]
	public class TimePeriod
	{
		/// <summary>Start</summary>
		public DateTime Start;
		/// <summary>Length</summary>
		public TimeSpan Length;

		/// <summary>
		/// Converts a TimeSpan instance to PT format
		/// </summary>
		/// <param name="ts">timespan</param>
		internal static string TStoPT(TimeSpan ts)
		{
			string s;
			// A negative span is written with a leading minus, for example minus 90 minutes gives
			// "-PT1H30M".
			if (ts.Ticks < 0)
			{
				s = "-P";
				ts = ts.Negate();
			}
			else
				s = "P";

			// Whole weeks with nothing else use the W form; 14 days gives "P2W", while 14 days and
			// 1 hour gives "P14DT1H".
			if (ts.Days > 0 && (ts.Days % 7) == 0 && ts.Ticks % TimeSpan.TicksPerDay == 0)
			{
				s += String.Format("{0}W",ts.Days / 7);
				return s;
			}
			else if (ts.Days > 0)
				s += String.Format("{0}D", ts.Days);

			ts = ts.Subtract(new TimeSpan(ts.Days,0,0,0,0));

			// A zero span gives just "P", and whole days give "P3D" with no T part.
			if (ts.Ticks > 0)
				s += "T";
			else
				return s;

			if (ts.Hours > 0)
				s += String.Format("{0}H", ts.Hours);
			if (ts.Minutes > 0)
				s += String.Format("{0}M", ts.Minutes);
			// Parts smaller than a second are not written.
			if (ts.Seconds > 0)
				s += String.Format("{0}S", ts.Seconds);
			return s;
		}

		/// <summary>
		/// Converts PT format to timespan
		/// </summary>
		/// <param name="pt">PT String</param>
		internal static TimeSpan PTtoTS(string pt)
		{
			bool rev = false;
			// An empty string throws here.
			if (pt[0] == '-')
			{
				rev = true;
				pt = pt.Substring(1);
			}
			if (pt[0] == 'P')
				pt = pt.Substring(1);

			
			// Digits accumulate until a unit letter, and T and any other letters are ignored;
			// "P1DT2H30M" gives 1 day, 2 hours and 30 minutes.
			int week = 0, hour = 0, minute = 0, sec = 0, temp=0, day=0;
			
			for(int i = 0; i < pt.Length; i++)
			{
				switch(pt[i])
				{
					case '0':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
					{
						temp = temp*10 + (pt[i] - '0');
						break;
					}
					case 'W':
					{
						week = temp;
						temp = 0;
						break;
					}
					case 'D':
					{
						day = temp;
						temp = 0;
						break;
					}
					case 'H':
					{
						hour = temp;
						temp = 0;
						break;
					}
					case 'M':
					{
						// M is always read as minutes, whether or not it comes after T.
						minute = temp;
						temp = 0;
						break;
					}
					case 'S':
					{
						sec = temp;
						temp = 0;
						break;
					}

				}
			}

			// A unit letter given twice keeps only the last value, and digits with no unit after
			// them are dropped.
			TimeSpan tp = new TimeSpan(week*7 + day, hour, minute, sec);

			if (rev)
				tp = tp.Negate();
			return tp;
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		public TimePeriod(DateTime Start, TimeSpan Length)
		{
			this.Start = Start;
			this.Length = Length;
		}
	}
	/// <summary>
	/// Memo containing a simple Nth day of the week object
	/// </summary>
	[Serializable()]
	public class XthDay
	{
		/// <summary>Day of Week</summary>
		public DayOfWeek Day;
		/// <summary>Occurance of DayOfWeek</summary>
		public int Occurence;

		/// <summary>
		/// Constructor
		/// </summary>
		public XthDay(DayOfWeek Day, int Occurence)
		{
			this.Day = Day;
			this.Occurence = Occurence;
		}
	}
}
