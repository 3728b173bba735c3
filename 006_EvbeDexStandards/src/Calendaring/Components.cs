using System;
using System.Collections;
using System.Globalization;
using EvbeDex.Standards.Contacts;

namespace EvbeDex.Standards.Calendaring
{
	/// <summary>
	/// A journal entry (VJOURNAL); also the base of Event.
	/// </summary>
	[Serializable]
	public class Journal : VComponentBase
	{
		public Journal()
		{
			e = new VCalendarItem();
			e.Type = "VJOURNAL";
		}

		internal Journal(VCalendarItem vce) : base(vce)
		{
		}

		/// <summary>
		/// The recurrence rule, stored as RRULE1 the way the item numbers its rules. Reading it adds
		/// an empty rule when there is none, so it is never null.
		/// </summary>
		public RecurringRule RRule
		{
			get { return new RecurringRule(RRuleText()); }
			set { value.SaveTo(RRuleText()); }
		}

		private VCardTextValue RRuleText()
		{
			VCardTextValue txt = (VCardTextValue)e.Data["RRULE1"];
			if (txt == null)
			{
				txt = new VCardTextValue();
				txt.Type = "RRULE";
				e.Data["RRULE1"] = txt;
			}
			return txt;
		}

		public string Summary
		{
			get { return e["SUMMARY"].Text; }
			set { e["SUMMARY"].Text = value; }
		}
	}

	/// <summary>
	/// A to-do (VTODO).
	/// </summary>
	[Serializable]
	public class Todo : VComponentBase
	{
		public Todo()
		{
			e = new VCalendarItem();
			e.Type = "VTODO";
		}

		internal Todo(VCalendarItem vce) : base(vce)
		{
		}
	}

	/// <summary>
	/// A free/busy list (VFREEBUSY).
	/// </summary>
	[Serializable]
	public class FreeBusy : VComponentBase
	{
		public FreeBusy()
		{
			e = new VCalendarItem();
			e.Type = "VFREEBUSY";
		}

		internal FreeBusy(VCalendarItem vce) : base(vce)
		{
		}
	}

	/// <summary>
	/// An alarm (VALARM) of an event.
	/// </summary>
	[Serializable]
	public class Alarm : VComponentBase
	{
		/// <summary>
		/// When an alarm goes off: at an absolute time, or relative to the start of the event.
		/// </summary>
		[Serializable]
		public class AlarmTrigger
		{
			public bool UseAbsolute;
			public TimeSpan Relative;
			public DateTime Absolute;
		}

		public Alarm()
		{
			e = new VCalendarItem();
			e.Type = "VALARM";
		}

		internal Alarm(VCalendarItem vce) : base(vce)
		{
		}

		/// <summary>
		/// TRIGGER with VALUE=DATE-TIME is an absolute (UTC) time; otherwise it is a duration from
		/// the start, such as -PT15M.
		/// </summary>
		public AlarmTrigger Trigger
		{
			get
			{
				AlarmTrigger trigger = new AlarmTrigger();
				VCardTextValue tv = e["TRIGGER"];
				if (tv.Text == "")
					return trigger;
				if ((tv["VALUE"] as string) == "DATE-TIME")
				{
					trigger.UseAbsolute = true;
					trigger.Absolute = new VCardDate(tv.Text, new string[0]).Date;
				}
				else
					trigger.Relative = TimePeriod.PTtoTS(tv.Text);
				return trigger;
			}
		}

		/// <summary>
		/// How many more times the alarm goes off after the first
		/// </summary>
		public int Repeat
		{
			get { return e["REPEAT"].Text == "" ? 0 : Convert.ToInt32(e["REPEAT"].Text, CultureInfo.InvariantCulture); }
			set { e["REPEAT"].Text = value.ToString(CultureInfo.InvariantCulture); }
		}

		/// <summary>
		/// The time between repeats
		/// </summary>
		public TimeSpan Duration
		{
			get { return e["DURATION"].Text == "" ? TimeSpan.Zero : TimePeriod.PTtoTS(e["DURATION"].Text); }
			set { e["DURATION"].Text = TimePeriod.TStoPT(value); }
		}

		/// <summary>
		/// AUDIO, DISPLAY, EMAIL or PROCEDURE
		/// </summary>
		public string Action
		{
			get { return e["ACTION"].Text; }
			set { e["ACTION"].Text = value; }
		}
	}

	/// <summary>
	/// A time zone (VTIMEZONE) with its STANDARD and DAYLIGHT observances.
	/// </summary>
	[Serializable]
	public class VTimeZone : VComponentBase
	{
		public VTimeZone()
		{
			e = new VCalendarItem();
			e.Type = "VTIMEZONE";
		}

		internal VTimeZone(VCalendarItem vce) : base(vce)
		{
		}

		public string TZID
		{
			get { return e["TZID"].Text ?? ""; }
			set { e["TZID"].Text = value; }
		}

		/// <summary>
		/// Turns a wall-clock time in this zone into UTC: the observance whose latest onset comes
		/// at or before the time gives the offset (TZOFFSETTO); before every onset, the earliest
		/// observance's TZOFFSETFROM applies.
		/// </summary>
		public DateTime Adjust(DateTime wallClock)
		{
			DateTime latestOnset = DateTime.MinValue, earliestStart = DateTime.MaxValue;
			TimeSpan offset = TimeSpan.Zero, before = TimeSpan.Zero;
			foreach (DictionaryEntry entry in e.Subitems)
			{
				VCalendarItem observance = entry.Value as VCalendarItem;
				if (observance == null || !((string)entry.Key).StartsWith("TZPROP"))
					continue;
				string startText = observance["DTSTART"].Text;
				DateTime start = DateTime.ParseExact(startText.Substring(0, 15), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
				if (start < earliestStart)
				{
					earliestStart = start;
					before = ParseOffset(observance["TZOFFSETFROM"].Text);
				}
				DateTime onset = DateTime.MinValue;
				VCardTextValue rule = (VCardTextValue)observance.Data["RRULE1"];
				if (rule == null)
					onset = start <= wallClock ? start : DateTime.MinValue;
				else
					foreach (DateTime date in new RecurringRule(rule).GetDates(start, start, wallClock))
						if (date <= wallClock && date > onset)
							onset = date;
				if (onset != DateTime.MinValue && onset >= latestOnset)
				{
					latestOnset = onset;
					offset = ParseOffset(observance["TZOFFSETTO"].Text);
				}
			}
			return wallClock.Subtract(latestOnset == DateTime.MinValue ? before : offset);
		}

		/// <summary>"+0200" or "-0430" as a TimeSpan</summary>
		private static TimeSpan ParseOffset(string text)
		{
			if (text == null || text.Length < 5)
				return TimeSpan.Zero;
			TimeSpan offset = new TimeSpan(Convert.ToInt32(text.Substring(1, 2)), Convert.ToInt32(text.Substring(3, 2)), 0);
			return text[0] == '-' ? offset.Negate() : offset;
		}
	}
}
