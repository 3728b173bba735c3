using System;
using System.Text;
using System.Collections;
using System.Linq;
using EvbeDex.Standards.Contacts;

namespace EvbeDex.Standards.Calendaring
{
	[Serializable]
	public class VComponentBase
	{
		internal VCalendarItem e;
		
		/// <summary>
		/// This rebinds the component to the given item instead of copying into it, and later
		/// property writes go to that item.
		/// </summary>
		internal void SaveTo(VCalendarItem vce)
		{
			e = vce;
		}

		public VComponentBase()
		{
			e = new VCalendarItem();
			e.Type = "If you're seeing this string, you (or I) have done something terribly wrong. Terribly.";
		}

		internal VComponentBase(VCalendarItem vce)
		{
			e = vce;
		}

		internal static void SetDateTimeZone(VCardDate d, DateTimeZone dtz)
		{
			// A null date or a null value is ignored, so the property keeps its old content.
			if(d == null || dtz == null)
				return;
			// Zone names are upper-cased both here and in GetDateTimeZone, so "utc" and "Local"
			// take the special branches and named zones round-trip upper-cased.
			string tz = dtz.TimeZone.ToUpperInvariant();
			// TZID is cleared before the switch, so moving a date from a named zone to UTC or
			// LOCAL never leaves a stale TZID behind.
			d["TZID"] = null;
			switch(tz)
			{
				case "UTC":
					d.Date = dtz.Date;
					break;
				case "LOCAL":
					d.DateLocal = dtz.Date;
					break;
				default:
					d.DateLocal = dtz.Date;
					d["TZID"] = tz;
					break;
			}
		}

		internal static DateTimeZone GetDateTimeZone(VCardDate d)
		{
			// A missing property reads as 1/1/0001 local rather than null, so callers never get a
			// null DateTimeZone.
			if(d == null)
				return new DateTimeZone(new DateTime(1,1,1,0,0,0), "LOCAL");
			// A VALUE=DATE property is an all-day date with no zone, so it is read as local time
			// and any TZID on it is ignored.
			if(d["VALUE"] != null && (string)d["VALUE"] == "DATE")
				return new DateTimeZone(d.DateLocal, "LOCAL");
			string tz = (string)d["TZID"];
			// With no TZID the stored value is taken as UTC, which matches what SetDateTimeZone
			// writes for "UTC".
			if(tz == null)
				return new DateTimeZone(d.Date, "UTC");
			return new DateTimeZone(d.Date, tz.ToUpperInvariant());
		}

		/// <summary>
		/// Contact information for the component.
		/// </summary>
		public string Contact{
			get{return e["CONTACT"].Text;}
			set{e["CONTACT"].Text = value;}
		}

		public DateTimeZone DateStart
		{
			get{return GetDateTimeZone(e["DTSTART", typeof(VCardDate)].ToDate());}
			set{SetDateTimeZone(e["DTSTART", typeof(VCardDate)].ToDate(), value);}
		}

		public DateTimeZone TimeStamp
		{
			get{return GetDateTimeZone(e["DTSTAMP", typeof(VCardDate)].ToDate());}
			set{SetDateTimeZone(e["DTSTAMP", typeof(VCardDate)].ToDate(), value);}
		}

		/// <summary>
		/// Who's event is this?
		/// </summary>
		public Organizer OrganizedBy
		{
			get{
				// Reading this property adds an empty ORGANIZER entry to the item when none
				// exists, so a plain get changes what ToString writes.
				VCardTextValue txt = (VCardTextValue)e.Data["ORGANIZER"];
				if(txt == null)
				{
					txt = new VCardTextValue();
					txt.Type = "ORGANIZER";
					e.Data["ORGANIZER"] = txt;
				}
				return new Organizer(txt);
			}
			set{
				VCardTextValue txt = (VCardTextValue)e.Data["ORGANIZER"];
				if(txt == null)
				{
					txt = new VCardTextValue();
					txt.Type = "ORGANIZER";
					e.Data["ORGANIZER"] = txt;
				}
				value.SaveTo(txt);
			}
		}

		/// <summary>
		/// URL of the event.
		/// </summary>
		public string URL
		{
			get{return e["URL"].Text;}
			set{e["URL"].Text = value;}
		}

		public string UID
		{
			get{return e["UID"].Text;}
			set{e["UID"].Text = value;}
		}

		/// <summary>
		/// Email addresses and status of the people that are/are not coming to this event.
		/// </summary>
		public Attendees AttendeeList
		{
			get{return new Attendees(e.Data);}
		}

		public string AttendeeCSV
		{
			get
			{
				StringBuilder ret = new StringBuilder();
				// Each address is followed by "; ", so two attendees give "a; b; " with the
				// separator left at the end.
				foreach(Attendee att in AttendeeList)
					ret.AppendFormat("{0}; ", att.Address);
				return ret.ToString();
			}
		}

		/// <summary>
		/// A note.
		/// </summary>
		public string Comment
		{
			get{return e["COMMENT"].Text;}
			set{e["COMMENT"].Text = value;}
		}

		/// <summary>
		/// Status of the request.
		/// </summary>
		public RStatus RequestStatus
		{
			get{
				// Like OrganizedBy, a get adds an empty REQUEST-STATUS entry when none exists.
				VCardTextValue txt = (VCardTextValue)e.Data["REQUEST-STATUS"];
				if(txt == null)
				{
					txt = new VCardTextValue();
					txt.Type = "REQUEST-STATUS";
					e.Data["REQUEST-STATUS"] = txt;
				}
				return new RStatus(txt);
			}
			set{
				VCardTextValue txt = (VCardTextValue)e.Data["REQUEST-STATUS"];
				if(txt == null)
				{
					txt = new VCardTextValue();
					txt.Type = "REQUEST-STATUS";
					e.Data["REQUEST-STATUS"] = txt;
				}
				value.SaveTo(txt);
			}
		}

		public override string ToString()
		{
			return e.ToString();
		}


	}

	/// <summary>
	/// A recurrence rule (RRULE) describing how a calendar item repeats.
	/// </summary>
	[Serializable]
	public class RecurringRule
	{
		/// <summary>
		/// Possible recurring types.
		/// </summary>
		public enum FrequencyTypes{
			/// <summary>
			/// We're not recurring.
			/// </summary>
			None = 0, 
			/// <summary>
			/// We're recurring yearly.
			/// </summary>
			Yearly = 1, 
			/// <summary>
			/// We're recurring monthly.
			/// </summary>
			Monthly = 2, 
			/// <summary>
			/// We're recurring weekly.
			/// </summary>
			Weekly = 3, 
			/// <summary>
			/// We're recurring daily.
			/// </summary>
			Daily = 4, 
			/// <summary>
			/// We're recurring hourly.
			/// </summary>
			Hourly = 5, 
			/// <summary>
			/// We're recurring minutely.
			/// </summary>
			Minutely = 6, 
			/// <summary>
			/// We're recurring secondly.
			/// </summary>
			Secondly = 7};

		FrequencyTypes frequency;
		int interval = 1;
		int count;
		DateTime until;
		private VCardTextValue TV;
		private DayOfWeek[] days;
		private XthDay[] xdays;
		private int[] seconds;
		private int[] minutes;
		private int[] hours;
		private int[] months;
		private int[] weeks;
		private int[] yeardays;
		private int[] monthdays;
		private int[] setpos;
		private DayOfWeek weekstart = DayOfWeek.Monday;

		public static DateTime[] Union(DateTime[] set1, DateTime[] set2)
		{	
			// The dates are SortedList keys, so the result is in ascending order with duplicates
			// collapsed. For example, {3,1} and {1,2} give {1,2,3}.
			SortedList ret = new SortedList();
			foreach(DateTime dt in set1)
				ret[dt] = null;
			foreach(DateTime dt in set2)
				ret[dt] = null;
			DateTime[] toret = new DateTime[ret.Count];
			int inc=0;
			foreach(DateTime d in ret.Keys)
				toret[inc++] = d;
			return toret;
		}

		/// <summary>
		/// Returns all the points in set 1 that are not also in set 2.
		/// </summary>
		public static DateTime[] RelativeCompliment(DateTime[] set1, DateTime[] set2)
		{
			SortedList ret = new SortedList();
			foreach(DateTime dt in set1)
				ret[dt] = null;
			// Removing a date that is not in set 1 does nothing, so set 2 may hold dates outside
			// set 1.
			foreach(DateTime dt in set2)
				ret.Remove(dt);
			DateTime[] toret = new DateTime[ret.Count];
			int inc=0;
			foreach(DateTime d in ret.Keys)
				toret[inc++] = d;
			return toret;
		}

		/// <summary>
		/// Specify the seconds at which to recur during non-secondly recursion frequency.
		/// </summary>
		public void SetSeconds(params int[] list)
		{
			// Every setter rewrites the RRULE text in TV at once, so TV always reflects the last
			// change.
			seconds = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the seconds at which to recur during non-secondly recursion frequency.
		/// </summary>
		public int[] Seconds
		{
			get{return seconds;}
			set{
				seconds = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Specify the minutes at which to recur during non-minutely recursion frequency.
		/// </summary>
		public void SetMinutes(params int[] list)
		{
			minutes = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the minutes at which to recur during non-minutely recursion frequency.
		/// </summary>
		public int[] Minutes
		{
			get{return minutes;}
			set{
				minutes = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the hours at which to recur during non-hourly recursion frequency.
		/// </summary>
		public void SetHours(params int[] list)
		{
			hours = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the hours at which to recur during non-hourly recursion frequency.
		/// </summary>
		public int[] Hours
		{
			get{return hours;}
			set{
				hours = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the months at which to recur during yearly recursion frequency.
		/// </summary>
		public void SetMonths(params int[] list)
		{
			months = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the months at which to recur during yearly recursion frequency.
		/// </summary>
		public int[] Months
		{
			get{return months;}
			set{
				months= value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the weeks at which to recur during yearly recursion frequency.
		/// </summary>
		public void SetWeeks(params int[] list)
		{
			weeks = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the weeks at which to recur during yearly recursion frequency.
		/// </summary>
		public int[] Weeks
		{
			get{return weeks;}
			set{
				weeks = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the days of the year at which to recur during yearly recursion frequency.
		/// </summary>
		public void SetYearDays(params int[] list)
		{
			yeardays = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the days of the year at which to recur during yearly recursion frequency.
		/// </summary>
		public int[] YearDays
		{
			get{return yeardays;}
			set{
				yeardays = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the days of the month at which to recur during yearly/monthly recursion frequency.
		/// </summary>
		public void SetMonthDays(params int[] list)
		{
			monthdays = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the days of the month at which to recur during yearly/monthly recursion frequency.
		/// </summary>
		public int[] MonthDays
		{
			get{return monthdays;}
			set
			{
				monthdays = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the occurences of the day during monthly recursion frequency.
		/// </summary>
		public void SetXthDays(params XthDay[] list)
		{
			xdays = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the occurences of the day during monthly recursion frequency.
		/// </summary>
		public XthDay[] XthDays
		{
			get{return xdays;}
			set{
				xdays = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Sets the positions within each recurrence set that are kept (BYSETPOS).
		/// </summary>
		public void SetSetPos(params int[] list)
		{
			setpos = list;
			SaveTo(TV);
		}
		
		/// <summary>
		/// Gets and sets the positions within each recurrence set that are kept (BYSETPOS).
		/// </summary>
		public int[] SetPos
		{
			get{return setpos;}
			set{
				setpos = value;
				SaveTo(TV);
			}
		}
		
		/// <summary>
		/// Specify the days at which to recur during weekly recursion frequency.
		/// </summary>
		public void SetDays(params DayOfWeek[] list)
		{
			days = list;
			SaveTo(TV);
		}

		/// <summary>
		/// Gets and sets the days at which to recur during weekly recursion frequency.
		/// </summary>
		public DayOfWeek[] Days
		{
			get{return days;}
			set{
				days = value;
				SaveTo(TV);
			}
		}

		public DayOfWeek WeekStart
		{
			get{return weekstart;}
			set{
				weekstart = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Gets and sets the frequency type which to use.
		/// </summary>
		public FrequencyTypes Frequency{
			get{
				return frequency;}
			set{
				frequency = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// When using a yearly frequency, this would be how many years to skip.  When using a hourly frequency, it would be how many hours to skip.
		/// </summary>
		public int Interval{
			get{return interval;}
			set
			{
				interval = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Gets and sets the number of iterations to repeat.
		/// </summary>
		public int Count{
			get{
				return count;
			}
			set{
				count = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Gets and sets the latest point of recursion.
		/// </summary>
		public DateTime Until{
			get{
				return until;
			}
			set{
				until = value;
				SaveTo(TV);
			}
		}

		/// <summary>
		/// Initializes the RecurringRule.
		/// </summary>
		public RecurringRule()
		{
			TV = new VCardTextValue();
		}

		/// <summary>
		/// Initializes the RecurringRule.
		/// </summary>
		/// <param name="frequency">How to recur.</param>
		/// <param name="interval">How many before recursion.</param>
		/// <param name="until">Until what time?</param>
		public RecurringRule(FrequencyTypes frequency, int interval, DateTime until)
		{
			TV = new VCardTextValue();
			this.frequency = frequency;
			this.interval = interval;
			this.until = until;
			SaveTo(TV);
		}

		/// <summary>
		/// Initializes the RecurringRule.
		/// </summary>
		public RecurringRule(FrequencyTypes frequency, int interval, int count)
		{
			TV = new VCardTextValue();
			this.frequency = frequency;
			this.interval= interval;
			this.count = count;
			SaveTo(TV);
		}

		internal void SaveTo(VCardTextValue vtv)
		{
			if(vtv == null)
				return;
			// FREQ and INTERVAL are always written first. For example, weekly every 2 gives
			// "FREQ=WEEKLY;INTERVAL=2".
			// A rule that does not recur is stored as no rule at all.
			if(this.frequency == FrequencyTypes.None)
			{
				vtv.Text = "";
				return;
			}
			string rrule = "FREQ=" + this.frequency.ToString().ToUpperInvariant() + ";INTERVAL=" + this.interval.ToString();
			// A count of 0 or less means no limit, and COUNT is left out.
			if(count > 0)
				rrule += ";COUNT=" + count;
			// Zero ticks stands for "no end date", so UNTIL is written only when Until has been
			// set.
			if(until.Ticks != 0)
			{
				VCardDate tmp = new VCardDate();
				tmp.Date = this.until;
				rrule += ";UNTIL=" + tmp.Text;
			}
			if( (this.seconds != null) && (this.seconds.Length > 0))
			{
				string res="";
				foreach(int sec in this.seconds)
					res+= sec.ToString() + ",";
				rrule += ";BYSECOND=" + res.TrimEnd(',');
			}
			if( (this.minutes != null) && (this.minutes.Length > 0))
			{
				string res="";
				foreach(int min in this.minutes)
					res+= min.ToString() + ",";
				rrule += ";BYMINUTE=" + res.TrimEnd(',');
			}
			if( (this.hours != null) && (this.hours.Length > 0))
			{
				string res="";
				foreach(int hr in this.hours)
					res+= hr.ToString() + ",";
				rrule += ";BYHOUR=" + res.TrimEnd(',');
			}
			if( (this.months != null) && (this.months.Length > 0))
			{
				string res="";
				foreach(int m in this.months)
					res+= m.ToString() + ",";
				rrule += ";BYMONTH=" + res.TrimEnd(',');
			}
			if( (this.weeks != null) && (this.weeks.Length > 0))
			{
				string res="";
				foreach(int w in this.weeks)
					res+= w.ToString() + ",";
				rrule += ";BYWEEKNO=" + res.TrimEnd(',');
			}
			if( (this.yeardays != null) && (this.yeardays.Length > 0))
			{
				string res="";
				foreach(int yd in this.yeardays)
					res+= yd.ToString() + ",";
				rrule += ";BYYEARDAY=" + res.TrimEnd(',');
			}
			if( (this.monthdays != null) && (this.monthdays.Length > 0))
			{
				string res="";
				foreach(int md in this.monthdays)
					res+= md.ToString() + ",";
				rrule += ";BYMONTHDAY=" + res.TrimEnd(',');
			}
			if( (this.setpos != null) && (this.setpos.Length > 0))
			{
				string res="";
				foreach(int sp in this.setpos)
					res+= sp.ToString() + ",";
				rrule += ";BYSETPOS=" + res.TrimEnd(',');
			}
			// Plain weekdays are written before numbered ones, so Monday plus the second Tuesday
			// and last Friday give "BYDAY=MO,2TU,-1FR".
			if( ((this.days !=null) && (this.days.Length > 0) ) ||
				((this.xdays !=null) && (this.xdays.Length > 0) ) )
			{
				string wds="";
				if(this.days != null)
					foreach(DayOfWeek day in this.days)
						wds += DayOfWeekToString(day) + ",";
				if(this.xdays != null)
					foreach(XthDay day in this.xdays)
						wds += day.Occurence.ToString() + DayOfWeekToString(day.Day) + ",";
				rrule += ";BYDAY=" + wds.TrimEnd(',');
			}
			// Monday is the default week start, so WKST is written only for any other day.
			if(this.weekstart != DayOfWeek.Monday)
				rrule += ";WKST=" + DayOfWeekToString(weekstart);
			
			vtv.Text = rrule;
		}

		private string DayOfWeekToString(DayOfWeek day)
		{
			switch(day)
			{
				case DayOfWeek.Sunday:
					return "SU";
				case DayOfWeek.Monday:
					return "MO";
				case DayOfWeek.Tuesday:
					return "TU";
				case DayOfWeek.Wednesday:
					return "WE";
				case DayOfWeek.Thursday:
					return "TH";
				case DayOfWeek.Friday:
					return "FR";
				case DayOfWeek.Saturday:
					return "SA";
			}
			// Only reached for a value outside the seven defined days.
			return "MO";
		}

		internal RecurringRule(VCardTextValue rrule)
		{			
			TV = rrule;
			// Empty text keeps the defaults: frequency None, interval 1, no limits and a week
			// start of Monday.
			if(rrule.Text == "")
				return;
			VCalendarRecur rev = new VCalendarRecur(rrule);
			if(rev == null || rev.freq == null)
				return;
			// An unrecognised FREQ value leaves the frequency as None.
			switch(rev.freq.ToUpperInvariant())
			{
				case "YEARLY":
					this.frequency = FrequencyTypes.Yearly;
					break;
				case "MONTHLY":
					this.frequency = FrequencyTypes.Monthly;
					break;
				case "WEEKLY":
					this.frequency = FrequencyTypes.Weekly;
					break;
				case "DAILY":
					this.frequency = FrequencyTypes.Daily;
					break;
				case "HOURLY":
					this.frequency = FrequencyTypes.Hourly;
					break;
				case "MINUTELY":
					this.frequency = FrequencyTypes.Minutely;
					break;
				case "SECONDLY":
					this.frequency = FrequencyTypes.Secondly;
					break;
			}
			this.interval = rev.interval;
			this.count = rev.count;
			this.until = rev.endDate;
			if(rev.usebyMonth)
			{
				ArrayList tm = new ArrayList();
				// byMonth is indexed by month number, so index 0 is scanned as well.
				for(int i=0;i<13; i++)
					if(rev.byMonth[i])
						tm.Add(i);
				this.months = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebySecond)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<60; i++)
					if(rev.bySecond[i])
						tm.Add(i);
				this.seconds = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebyMinute)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<60; i++)
					if(rev.byMinute[i])
						tm.Add(i);
				this.minutes = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebyHour)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<24; i++)
					if(rev.byHour[i])
						tm.Add(i);
				this.hours = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebyHour)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<24; i++)
					if(rev.byHour[i])
						tm.Add(i);
				this.hours = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebyWeekNo)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<53; i++)
				{
					// Each slot holds bit flags: bit 1 marks +i and bit 2 marks -i. For example,
					// byWeekNo[3] == 3 yields both 3 and -3.
					if( (rev.byWeekNo[i] &1) == 1)
						tm.Add(i);
					if( (rev.byWeekNo[i] &2) == 2)
						tm.Add(-i);
				}
				this.weeks = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebyYearDay)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<366; i++)
				{
					if( (rev.byYearDay[i] &1) == 1)
						tm.Add(i);
					if( (rev.byYearDay[i] &2) == 2)
						tm.Add(-i);
				}
				this.yeardays = (int[])tm.ToArray(typeof(int));
			}
			if(rev.usebyMonthDay)
			{
				ArrayList tm = new ArrayList();
				for(int i=0;i<32; i++)
				{
					if( (rev.byMonthDay[i] &1) == 1)
						tm.Add(i);
					if( (rev.byMonthDay[i] &2) == 2)
						tm.Add(-i);
				}
				this.monthdays = (int[])tm.ToArray(typeof(int));
			}
			// The BYSETPOS array is shared, not copied.
			if(rev.usebySetPos)
				this.setpos = rev.bySetPos;
			if(rev.usebyDay)
			{
				ArrayList tm = new ArrayList();
				// A weekday that BYDAY gives with a number (2TU) belongs to the numbered days only.
				for(int i=0;i<7; i++)
					if(rev.byDay[i] && Enumerable.Range(0, 55).All(when => rev.byDayMonthly[i, when] == 0))
						tm.Add((DayOfWeek)i);
				this.days = (DayOfWeek[])tm.ToArray(typeof(DayOfWeek));
			}
			if(rev.usebyDayMonthly)
			{
				ArrayList tm = new ArrayList();
				for(int day=0;day<7; day++)
					for(int when=0; when<55; when++)
					{
						// byDayMonthly is indexed by [weekday, occurrence]. Bit 1 gives the
						// occurrence counted from the start and bit 2 gives it counted from the
						// end, so a value of 2 at [Friday, 1] becomes XthDay(Friday, -1).
						int val = rev.byDayMonthly[day,when];
						if( (val&1) == 1)
							tm.Add(new XthDay((DayOfWeek)day, when));
						if( (val&2) == 2)
							tm.Add(new XthDay((DayOfWeek)day, -when));
					}
				this.xdays = (XthDay[])tm.ToArray(typeof(XthDay));
			}
			this.weekstart = rev.wkStart;
		}

		/// <summary>
		/// Gets the resulting array of dates.
		/// </summary>
		public DateTime[] GetDates(DateTime start)
		{
			// The dates are expanded from the serialized text in TV, not from the fields, so they
			// only match the fields because every setter calls SaveTo.
			VCalendarRecur rev = new VCalendarRecur(this.TV);
			// With a single start, the rule's anchor and the point from which dates are produced
			// are the same.
			rev.dateStart = start;
			rev.realStart = start;
			return rev.GetDates();
		}

		/// <summary>
		/// Gets the resulting array of dates.
		/// </summary>
		public DateTime[] GetDates(DateTime realStart, DateTime start, DateTime end)
		{
			VCalendarRecur rev = new VCalendarRecur(this.TV);
			// realStart anchors the pattern while start limits where output begins, so a window
			// inside a long series keeps the series' phase.
			rev.dateStart = realStart;
			rev.realStart = start;
			rev.endDate = end;
			return rev.GetDates();
		}

		/// <summary>
		/// Describes an event in a human readable format.
		/// </summary>
		public string Describe(DateTime start)
		{
			// When a time list is unset, the time of day comes from start, so there is always at
			// least one time to describe.
			int[] secs = this.seconds, mins = this.minutes, hrs= this.hours;
			int i=1;
			if(secs == null)
			{
				secs = new int[] {start.Second};
			}
			if(mins == null)
			{
				mins = new int[] {start.Minute};
			}
			if(hrs == null)
			{
				hrs = new int[] {start.Hour};
			}
			// One entry is made for every hour, minute and second combination. For example, 2
			// hours × 2 minutes × 1 second gives 4 times.
			i = hrs.Length * mins.Length * secs.Length;
			string[] time = new string[i];
			i=0;
			foreach(int hr in hrs)
				foreach(int m in mins)
					foreach(int s in secs)
					{
					// The conversion is to 12-hour time: 0 becomes 12 AM, 12 stays 12 PM, and
					// 13:05:00 becomes "1:05:00 PM".
					int tmp = hr;
					string ampm = "AM";
					if(hr == 0)
						tmp = 12;
					if(hr>12)
					{
						tmp = hr-12;
						ampm = "PM";
					}
					if(hr == 12)
						ampm = "PM";
					time[i++] = string.Format("{0:D}:{1:D2}:{2:D2} {3}", tmp, m, s, ampm);
					}
			string ret = "at ";
			// The times are joined as "a, b and c". A single time is appended as it is.
			for(i=0; i< time.Length-1;i++)
				ret += time[i] + ", ";
			if(time.Length > 1)
				ret = ret.TrimEnd(',',' ') + " and " + time[time.Length-1];
			else
				ret += time[0];
			// Each later clause is put in front of the text so far, so the sentence reads setpos,
			// days, year days, month days, months, then the time.
			if(months != null)
			{
				string tmp = "in ";
				for(int j=0; j<months.Length-1;j++)
					tmp += this.NumberToMonth(months[j]) + ", ";
				if(months.Length > 1)
					tmp = tmp.TrimEnd(',',' ') + " and " + this.NumberToMonth(months[months.Length-1]);
				else
					tmp += this.NumberToMonth(months[0]);
				ret = tmp + " " + ret;
			}
			if(this.monthdays != null)
			{
				string tmp = "which falls on the ";
				// Day lists are joined with "or", while months, weekdays and set positions are
				// joined with "and".
				for(int j=0; j<monthdays.Length-1; j++)
					tmp += this.NumberToXth(monthdays[j]) + ", ";	
				if(monthdays.Length > 1)
					tmp = tmp.TrimEnd(',',' ') + " or " + this.NumberToXth(monthdays[monthdays.Length-1]);
				else
					tmp += this.NumberToXth(monthdays[0]);
				ret = tmp + " day of the month " + ret;
			}
			if(this.yeardays != null)
			{
				string tmp = "which falls on the ";
				for(int j=0; j<yeardays.Length-1; j++)
					tmp += this.NumberToXth(yeardays[j]) + ", ";	
				if(yeardays.Length > 1)
					tmp = tmp.TrimEnd(',',' ') + " or " + this.NumberToXth(yeardays[yeardays.Length-1]);
				else
					tmp += this.NumberToXth(yeardays[0]);
				ret = tmp + " day of the year " + ret;
			}
			if(this.days != null)
			{
				string tmp = "every ";
				for(int j=0; j<days.Length-1; j++)
					tmp +=days[j].ToString() + ", ";
				if(days.Length > 1)
					tmp = tmp.TrimEnd(',',' ') + " and " + days[days.Length-1].ToString();
				else
					tmp += days[0].ToString();
				ret = tmp + " " + ret;
			}
			if(this.setpos != null)
			{
				string tmp = "the ";
				for(int j=0; j<setpos.Length-1;j++)
					tmp += this.NumberToXth(setpos[j]) + ", ";
				if(setpos.Length > 1)
					tmp = tmp.TrimEnd(',',' ') + " and " + this.NumberToXth(setpos[setpos.Length-1]);
				else
					tmp += this.NumberToXth(setpos[0]);
				ret = tmp + " occurrence of: " + ret;
			}
			if(this.count > 0)
				ret = "the first " + this.count + " occurrences of: " + ret;
			// Trimming the trailing 'l' and 'y' turns the frequency into a unit: "Yearly" becomes
			// "Year", "Hourly" becomes "Hour", "None" becomes "none", and "Daily" becomes "Dai",
			// which is mended below.
			switch(this.frequency.ToString().TrimEnd('l','y').ToLowerInvariant())
			{
				case "none":
					break;
				default:
					string freq = this.frequency.ToString().TrimEnd('l','y').ToLowerInvariant();
					if(freq == "dai")
						freq = "day";
					// An interval of 3 on a weekly rule reads ", every 3rd week". An interval of 1
					// reads ", every week".
					if(this.interval > 1)
						ret += ", every " + this.NumberToXth(this.interval) + " " + freq;
					else
						ret +=  ", every " + freq;
					break;
			}
			if(this.until.Ticks > 0)
				ret += " before " + this.until.ToString();
			// Every clause starts lowercase, so this upper-cases the first ASCII letter by
			// subtracting 32 and ends the sentence with a period.
			if(ret[0]>='a' && ret[0]<='z')
				ret = ((char)(ret[0]-32)) + ret.Substring(1) + ".";
			return ret;
		}

		private string NumberToMonth(int number)
		{
			switch(number)
			{
				case 1:
					return "January";
				case 2:
					return "February";
				case 3:
					return "March";
				case 4:
					return "April";
				case 5:
					return "May";
				case 6:
					return "June";
				case 7:
					return "July";
				case 8:
					return "August";
				case 9:
					return "September";
				case 10:
					return "October";
				case 11:
					return "November";
				case 12:
					return "December";
			}
			return "Unexistember";
		}
		private string NumberToXth(int number)
		{
			// -1 and 1 get words of their own. Other numbers get a numeric ordinal, with "to last"
			// added for negatives. For example, -2 gives "2nd to last".
			if(number == -1)
				return "last";
			if(number == 1)
				return "first";
			if(number < 0)
			{
				number = -number;
				// The endings 11 to 13 take "th" regardless of the last digit, so 11 gives "11th",
				// 112 gives "112th" and 21 gives "21st".
				if(number%100 >= 11 && number%100 <= 13)
					return number.ToString() + "th to last";
				switch(number%10)
				{
					case 0:
					default:
						return number.ToString() + "th to last";
					case 1:
						return number.ToString() + "st to last";
					case 2:
						return number.ToString() + "nd to last";
					case 3:
						return number.ToString() + "rd to last";
				}
			}
			else
			{
				if(number%100 >= 11 && number%100 <= 13)
					return number.ToString() + "th";
				switch(number%10)
				{
					case 0:
					default:
						return number.ToString() + "th";
					case 1:
						return number.ToString() + "st";
					case 2:
						return number.ToString() + "nd";
					case 3:
						return number.ToString() + "rd";
				}
			}
		}
	}

	/// <summary>
	/// A class containing a DateTime and the timezone it's in.
	/// </summary>
	[Serializable]
	public class DateTimeZone
	{
		/// <summary>
		/// The time.
		/// </summary>
		public DateTime Date;
		/// <summary>
		/// The timezone.
		/// </summary>
		public string TimeZone;
		/// <summary>
		/// Initializes the DateTimeZone.
		/// </summary>
		public DateTimeZone(DateTime Date, string TimeZone)
		{
			this.Date = Date;
			this.TimeZone = TimeZone;
		}
	}

}
