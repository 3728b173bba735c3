using System;
using System.Collections;
using System.Collections.Generic;

namespace EvbeDex.Standards.Calendaring
{
  /// <summary>
  /// An event in a VCalendar.
  /// </summary>
  [Serializable]
  public class Event : Journal
  {
    /// <summary>
    /// The cache starts as an empty range (start after end), so the first range check in
    /// DatesInRange always fails until PreloadDates runs.
    /// </summary>
    private DateTime preloadedstart = DateTime.MaxValue;
    private DateTime preloadedend = DateTime.MinValue;

    private DateTime[] preloadeddates;
    /// <summary>
    /// Duration captured when the cache was filled, so a cached lookup widens its start the same
    /// way the fresh calculation did.
    /// </summary>
    TimeSpan cachedDuration;

    /// <summary>
    /// Initializes an event, including the VEVENT tag.
    /// </summary>
    public Event()
    {
      // A new event owns a fresh item typed VEVENT; the internal constructor instead wraps an item
      // already parsed from a calendar.
      e = new VCalendarItem();
      e.Type = "VEVENT";
    }

    internal Event(VCalendarItem vce)
    {
      e = vce;
    }

    /// <summary>
    /// Gets the list of alarms for this event.
    /// </summary>
    public Alarms AlarmList
    {
      get
      {
        // A new Alarms wrapper is built on every access, so callers looping over alarms rebuild
        // the list each time.
        return new Alarms(e.Subitems);
      }
    }

    /// <summary>
    /// Gets a semi-colon delimited string of the emails for alerts for this event.
    /// </summary>
    public string AlarmCSV
    {
      get
      {
        List<string> lAddresses = new List<string>();
        foreach (Alarm ThisAlarm in AlarmList)
          foreach (Attendee ThisAttendee in ThisAlarm.AttendeeList)
            lAddresses.Add(ThisAttendee.Address);

        // No alarms or no attendees gives an empty string, not null.
        return string.Join("; ", lAddresses.ToArray());
      }
    }

    /// <summary>
    /// Gets the timespan for the remainder time.
    /// </summary>
    public TimeSpan ReminderTimeSpan
    {
      get
      {
        TimeSpan ts = TimeSpan.Zero;

        // Only the last alarm's relative trigger survives the loop; with no alarms the result is
        // zero.
        foreach (Alarm ThisAlarm in AlarmList)
          ts = ThisAlarm.Trigger.Relative;

        return ts;
      }
    }

    /// <summary>
    /// Gets or sets whether this event is transparent or opaque.
    /// </summary>
    public Transparencies Transparent
    {
      get
      {
        // A missing TRANSP property reads as Opaque, the standard's default, and so does any
        // unrecognised value.
        if (e.Data["TRANSP"] == null)
          return Transparencies.Opaque;

        switch (e["TRANSP"].Text)
        {
          case "TRANSPARENT":
            return Transparencies.Transparent;

          case "OPAQUE":
            return Transparencies.Opaque;
        }

        return Transparencies.Opaque;
      }

      // Writes the enum name upper-cased, so Transparencies.Opaque becomes "OPAQUE", matching the
      // cases the getter reads.
      set { e["TRANSP"].Text = value.ToString().ToUpperInvariant(); }
    }

    /// <summary>
    /// Gets the recurrence frequency.
    /// </summary>
    public string RecurringFrequency
    {
      get
      {
        // Any frequency not listed below, including none, falls back to the "@Once" resource text.
        string frequency = Common.ResourceManager.GetGlobalResourceString("@Once");
        switch (RRule.Frequency)
        {
          case RecurringRule.FrequencyTypes.Daily:
            frequency = Common.ResourceManager.GetGlobalResourceString("@Daily");
            break;
          case RecurringRule.FrequencyTypes.Weekly:
            frequency = Common.ResourceManager.GetGlobalResourceString("@Weekly");
            break;
          case RecurringRule.FrequencyTypes.Monthly:
            frequency = Common.ResourceManager.GetGlobalResourceString("@Monthly");
            break;
          case RecurringRule.FrequencyTypes.Yearly:
            frequency = Common.ResourceManager.GetGlobalResourceString("@Yearly");
            break;
        }

        return frequency;
      }
    }

    /// <summary>
    /// Gets or sets the location of the event
    /// </summary>
    public string Location
    {
      get { return e["LOCATION"].Text; }
      set { e["LOCATION"].Text = value; }
    }

    /// <summary>
    /// Gets or sets the priority of the event.  It defaults to 0, although should normally be between 1 and 10 where "1" is high and "9" is low.
    /// </summary>
    public int Priority
    {
      get
      {
        // Missing or empty PRIORITY reads as 0; any other non-numeric text makes Convert.ToInt32
        // throw.
        if (e.Data["PRIORITY"] == null)
          return 0;

        if (e["PRIORITY"].Text == "")
          return 0;

        return Convert.ToInt32(e["PRIORITY"].Text);
      }
      set { e["PRIORITY"].Text = Convert.ToString(value); }
    }

    /// <summary>
    /// Gets or sets the resources for the event, such as a video camera or a background.
    /// </summary>
    public string Resources
    {
      get { return e["RESOURCES"].Text; }
      set { e["RESOURCES"].Text = value; }
    }

    /// <summary>
    /// Gets or sets the duration of the event.
    /// </summary>
    public TimeSpan Duration
    {
      get
      {
        // DURATION wins over DTEND when both exist. The DTEND path subtracts date parts only, so
        // 10:00 to 12:00 on one day gives zero and two consecutive days give one day.
        if (e.Data["DURATION"] != null)
          return TimePeriod.PTtoTS(e["DURATION"].Text);
        else if (e.Data["DTEND"] != null)
          return (e["DTEND", typeof(EvbeDex.Standards.Contacts.VCardDate)].ToDate().Date.Subtract(e["DTSTART", typeof(EvbeDex.Standards.Contacts.VCardDate)].ToDate().Date));

        // With neither DURATION nor DTEND the event has zero length.
        return new TimeSpan(0, 0, 0, 0, 0);
      }
      set
      {
        // DTEND is removed so only one of the two end forms is stored and the getter cannot read a
        // stale one.
        e.Data.Remove("DTEND");
        e["DURATION"].Text = TimePeriod.TStoPT(value);
      }
    }

    /// <summary>
    /// Gets or sets the ending date.  NOTE:  This is the raw saved date.  It's best shown as DateEnd.Date.ToShortDateString().
    /// </summary>
    public DateTimeZone DateEnd
    {
      get
      {
        // Without DTEND the end is computed as DTSTART plus DURATION, e.g. a start of 09:00 with
        // PT1H30M gives 10:30.
        if (e.Data["DTEND"] != null)
          return VComponentBase.GetDateTimeZone(e["DTEND", typeof(EvbeDex.Standards.Contacts.VCardDate)].ToDate());
        else if (e.Data["DURATION"] != null)
        {
          DateTimeZone ret = VComponentBase.GetDateTimeZone(e["DTSTART", typeof(EvbeDex.Standards.Contacts.VCardDate)].ToDate());
          ret.Date = ret.Date.Add(TimePeriod.PTtoTS(e["DURATION"].Text));
          return ret;
        }

        // With no end information a zero-tick UTC date is returned instead of null.
        return new DateTimeZone(new DateTime(0) ,"UTC");
      }
      set
      {
        // DURATION is dropped so the newly set DTEND becomes the only end source.
        e.Data.Remove("DURATION");
        VComponentBase.SetDateTimeZone(e["DTEND", typeof(EvbeDex.Standards.Contacts.VCardDate)].ToDate(), value);
      }
    }

    /// <summary>
    /// Returns [0] the largest and [1] the smallest relative trigger offsets over all repeats, both
    /// starting at zero so they never go below or above it. Absolute triggers are skipped.
    /// </summary>
    private TimeSpan[] FindOutlyingAlarmTriggers()
    {
      TimeSpan[] ret = new TimeSpan[2];
      ret[0] = new TimeSpan(0);
      ret[1] = new TimeSpan(0);

      foreach (Alarm ThisAlarm in AlarmList)
      {
        Alarm.AlarmTrigger Trigger = ThisAlarm.Trigger;
        if (!Trigger.UseAbsolute)
        {
          TimeSpan St = Trigger.Relative;
          // Repeat counts extra firings, so an alarm fires Repeat + 1 times, each Duration after
          // the previous one. A trigger of -15 min with Repeat 2 and Duration 5 min yields -15,
          // -10 and -5 min.
          for (int o = 0; o <= ThisAlarm.Repeat; o++)
          {
            if (St > ret[0])
              ret[0] = St;
            if (St < ret[1])
              ret[1] = St;
            St = St.Add(ThisAlarm.Duration);
          }
        }
      }

      return ret;
    }

    /// <summary>
    /// Gets the alerts in the stated date range and adds the date(s) as the key(s) and the Alarm as the value(s).
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <param name="sl">The SortedList to add the alerts to.</param>
    public void GetAlertsInRange(DateTime start, DateTime end, VCalendar VCal, ref SortedList sl)
    {
      // we also need to get alerts from events that started before the window
      // but whose alerts (which must be prior to those events start date)
      //  occur within the window
      TimeSpan[] outlyingTriggers = FindOutlyingAlarmTriggers();

      // The occurrence window is moved by the trigger extremes so that occurrences whose alarm,
      // not start, falls inside [start, end] are still returned.
      DateTime[] dates = DatesInRange(start.Subtract(outlyingTriggers[0]), end.Subtract(outlyingTriggers[1]), VCal, new TimeSpan(0));
      // Walking dates backwards means an earlier occurrence overwrites a later one's entry under
      // the same key.
      for (int i = dates.Length - 1; i >= 0; i--)
      {
        DateTime ThisDate = dates[i];
        foreach (Alarm ThisAlarm in AlarmList)
        {
          Alarm.AlarmTrigger Trigger = ThisAlarm.Trigger;
          if (Trigger.UseAbsolute)
          {
            DateTime St = Trigger.Absolute;
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              // Absolute triggers do not depend on the occurrence, so any in-window absolute alarm
              // is recorded against every occurrence in the list.
              if (St >= start && St <= end)
                sl[ThisDate] = ThisAlarm;

              St = St.Add(ThisAlarm.Duration);
            }
          }
          else
          {
            // A relative trigger is measured from the occurrence start; a negative trigger fires
            // before it.
            DateTime St = ThisDate.Add(Trigger.Relative);
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end)
                sl[ThisDate] = ThisAlarm;

              St = St.Add(ThisAlarm.Duration);
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets the next alert date in the stated range.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <returns>Next alert DateTime or DateTime.MinValue if there is no next alert.</returns>
    public DateTime GetAlertsInRange(DateTime start, DateTime end, VCalendar VCal)
    {
      return GetAlertsInRange(start, end, VCal, new System.TimeSpan(0));
    }

    /// <summary>
    /// Gets the next alert date in the stated range.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <param name="LocalTime"></param>
    /// <returns>Next alert DateTime or DateTime.MinValue if there is no next alert.</returns>
    public DateTime GetAlertsInRange(DateTime start, DateTime end, VCalendar VCal, System.TimeSpan LocalTime)
    {
      // we also need to get alerts from events that started before the window
      // but whose alerts (which must be prior to those events start date)
      //  occur within the window
      TimeSpan[] OutlyingTriggers = FindOutlyingAlarmTriggers();

      // Dates are scanned last to first, so the occurrence returned is the latest one with an
      // alarm in range, despite the summary.
      DateTime[] Dates = DatesInRange(start.Subtract(OutlyingTriggers[0]), end.Subtract(OutlyingTriggers[1]), VCal, LocalTime);
      for (int i = Dates.Length - 1; i >= 0; i--)
      {
        // Occurrences come back shifted by LocalTime; removing it puts them on the same clock as
        // start and end before triggers are compared, and the shift is added back on return.
        DateTime ThisDate = Dates[i].Subtract(LocalTime);
        foreach (Alarm ThisAlarm in AlarmList)
        {
          Alarm.AlarmTrigger Trigger = ThisAlarm.Trigger;
          if (Trigger.UseAbsolute)
          {
            DateTime St = Trigger.Absolute;
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end)
                return ThisDate.Add(LocalTime);

              St = St.Add(ThisAlarm.Duration);
            }
          }
          else
          {
            DateTime St = ThisDate.Add(Trigger.Relative);
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end)
                return ThisDate.Add(LocalTime);

              St = St.Add(ThisAlarm.Duration);
            }
          }
        }
      }

      return DateTime.MinValue;
    }

    /// <summary>
    /// Gets the alerts in the stated range and returns a date series from start to end for each alert.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <param name="LocalTime">The UTC offset of the local time.</param>
    /// <returns>A complete DateTime series within the range.</returns>
    public DateTime[] GetAllAlertsInRange(DateTime start, DateTime end, VCalendar VCal, System.TimeSpan LocalTime)
    {
      return GetAllAlertsInRange(start, end, VCal, LocalTime, false);
    }

    /// <summary>
    /// Gets the alerts in the stated range and returns a date series from start to end for each alert.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <param name="LocalTime">The UTC offset of the local time.</param>
    /// <param name="EmailOnly">Set to true if only want email alerts.</param>
    /// <returns>A complete DateTime series within the range.</returns>
    public DateTime[] GetAllAlertsInRange(DateTime start, DateTime end, VCalendar VCal, System.TimeSpan LocalTime, bool EmailOnly)
    {
      ArrayList Found = new ArrayList();
      TimeSpan[] OutlyingTriggers = FindOutlyingAlarmTriggers();

      // Each matching alarm firing adds the occurrence again, so the result can hold duplicates
      // and is in descending order.
      DateTime[] Dates = DatesInRange(start.Subtract(OutlyingTriggers[0]), end.Subtract(OutlyingTriggers[1]), VCal, LocalTime);
      for (int i = Dates.Length - 1; i >= 0; i--)
      {
        DateTime ThisDate = Dates[i];
        foreach (Alarm ThisAlarm in AlarmList)
        {
          // Only the exact upper-case action "EMAIL" passes this filter.
          if (EmailOnly && ThisAlarm.Action != "EMAIL")
            continue;

          Alarm.AlarmTrigger Trigger = ThisAlarm.Trigger;
          if (Trigger.UseAbsolute)
          {
            DateTime St = Trigger.Absolute;
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end)
                Found.Add(ThisDate);
              St = St.Add(ThisAlarm.Duration);
            }
          }
          else
          {
            DateTime St = ThisDate.Add(Trigger.Relative);
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end)
                Found.Add(ThisDate);
              St = St.Add(ThisAlarm.Duration);
            }
          }
        }
      }

      return (DateTime[])Found.ToArray(typeof(DateTime));
    }

    /// <summary>
    /// Gets the next alert date in the stated range.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <returns>The next alert date.</returns>
    public DateTime GetNextAlertInRange(DateTime start, DateTime end, VCalendar VCal)
    {
      // we also need to get alerts from events that started before the window
      // but whose alerts (which must be prior to those events start date)
      //  occur within the window
      TimeSpan[] OutlyingTriggers = FindOutlyingAlarmTriggers();

      // Every alarm of every date is scanned and the earliest alarm time itself is returned, not the
      // occurrence start.
      DateTime Next = DateTime.MinValue;
      DateTime[] Dates = DatesInRange(start.Subtract(OutlyingTriggers[0]), end.Subtract(OutlyingTriggers[1]), VCal, new System.TimeSpan(0));
      foreach (DateTime ThisDate in Dates)
        foreach (Alarm ThisAlarm in AlarmList)
        {
          Alarm.AlarmTrigger Trigger = ThisAlarm.Trigger;
          if (Trigger.UseAbsolute)
          {
            DateTime St = Trigger.Absolute;
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end && (Next == DateTime.MinValue || St < Next))
                Next = St;

              St = St.Add(ThisAlarm.Duration);
            }
          }
          else
          {
            DateTime St = ThisDate.Add(Trigger.Relative);
            // loop through the repeats
            for (int o = 0; o <= ThisAlarm.Repeat; o++)
            {
              if (St >= start && St <= end && (Next == DateTime.MinValue || St < Next))
                Next = St;

              St = St.Add(ThisAlarm.Duration);
            }
          }
        }

      // DateTime.MinValue signals that no alarm falls in the range.
      return Next;
    }

    /// <summary>
    /// Gets the dates in a date range.
    /// </summary>
    /// <param name="start">The start date.</param>
    /// <param name="end">The end date.</param>
    /// <param name="VCal">The parent VCalendar.</param>
    /// <param name="UserTimeZoneBias">The user's time zone bias.</param>
    /// <returns>A series of valid dates within the range.</returns>
    public DateTime[] DatesInRange(DateTime start, DateTime end, VCalendar VCal, TimeSpan UserTimeZoneBias)
    {
      // If we already calculated these dates, return them again
      if (start >= preloadedstart && end <= preloadedend)
      {
        // The cache answers only when the requested range lies wholly inside the preloaded range.
        if (preloadeddates.Length == 0)
          return new DateTime[0];

        // Cached dates are matched from start minus the cached duration so occurrences that began
        // earlier but still run into the range are kept, as the uncached path does.
        DateTime St = start.Subtract(cachedDuration);
        int foundFirst = -1;
        int foundLast = -1;
        for (int i = 0; i < preloadeddates.Length; i++)
        {
          if (foundFirst == -1 && preloadeddates[i] >= St)
            foundFirst = i;

          if (preloadeddates[i] > end)
            break;
          else
            foundLast = i;
        }

        // No cached date falls in the widened range, so an empty array is returned.
        if (foundFirst == -1 || foundLast == -1)
          return new DateTime[0];
        
        DateTime[] ret = new DateTime[foundLast - foundFirst + 1];
        Array.Copy(preloadeddates, foundFirst, ret, 0, foundLast - foundFirst + 1);
        return ret;
      }


      DateTime MyStart;
      // adjust the dates from the vcal to get local time
      try
      {
        // If adjusting with the user's bias throws, the start is adjusted with a zero offset
        // instead.
        MyStart = VCal.Adjust(DateStart, UserTimeZoneBias);
      }
      catch
      {
        MyStart = VCal.Adjust(DateStart, new TimeSpan(0));
      }

      // starting point is start of event, not the start of the window, but save the original
      // start in case we don't have an end.
      // try to subtract the original time (not adjusted) so that we get anything started on that day

      try
      {
        // MinValue is kept as is because subtracting a duration from it would underflow; any other
        // underflow also falls back to MinValue.
        if (start != DateTime.MinValue)
          start = start.Subtract(Duration);
        else
          start = DateTime.MinValue;
      }
      catch
      {
        start = DateTime.MinValue;
      }

      // The recurrence rule expands from the event's start in its own wall-clock time, over the
      // window moved back by the first occurrence's offset and a day wider, and each occurrence is
      // adjusted on its own date, so one after a daylight-saving change keeps its wall-clock time.
      TimeSpan offset = MyStart - DateStart.Date;
      // UNTIL is universal time: the wall-clock expansion runs on a copy of the rule whose UNTIL
      // is moved into the event's zone.
      RecurringRule rule = RRule;
      TimeSpan untilOffset = rule.Until.Ticks == 0 ? TimeSpan.Zero : VCal.Adjust(new DateTimeZone(rule.Until, DateStart.TimeZone), TimeSpan.Zero) - rule.Until;
      if (untilOffset != TimeSpan.Zero)
      {
        rule = new RecurringRule(new EvbeDex.Standards.Contacts.VCardTextValue(((EvbeDex.Standards.Contacts.VCardTextValue)e.Data["RRULE1"]).Text, null));
        rule.Until = rule.Until.Subtract(untilOffset);
      }
      List<DateTime> dates = new List<DateTime>();
      foreach (DateTime wallClock in rule.GetDates(DateStart.Date, start == DateTime.MinValue ? start : start.Subtract(offset).AddDays(-1), end.Subtract(offset).AddDays(1)))
      {
        DateTime adjusted = VCal.Adjust(new DateTimeZone(wallClock, DateStart.TimeZone), UserTimeZoneBias);
        if (adjusted >= start && adjusted <= end)
          dates.Add(adjusted);
      }
      return dates.ToArray();
    }

    /// <summary>
    /// Constrains the event to a certain day.
    /// </summary>
    /// <param name="start">The event start date.</param>
    /// <param name="constraintStart">The constraint date.</param>
    /// <returns>A 2 length array, [0] being the adjusted start time, [1] being the adjusted end time.</returns>
    public DateTime[] Constrain(DateTime start, DateTime constraintStart)
    {
      DateTime[] ret = new DateTime[2];

      // Clips an occurrence to the 24 hours beginning at constraintStart. E.g. 22:00 lasting 4 h,
      // constrained to the next day at 00:00, gives 00:00 to 02:00.
      DateTime EndTime = start.Add(Duration);

      // next check that we're in the right day
      DateTime DateEnd = constraintStart.AddDays(1);

      // don't show vevent for this day
      if (start >= DateEnd || EndTime <= constraintStart)
        return null;
      else if (constraintStart < start)
      {
        ret[0] = start;

        if (EndTime < DateEnd)
        {
          ret[1] = EndTime;
          return ret;
        }

        ret[1] = DateEnd;
        return ret;
      }

      ret[0] = constraintStart;
      
      if (EndTime < DateEnd)
      {
        ret[1] = EndTime;
        return ret;
      }

      ret[1] = DateEnd;
      return ret;
    }

    public void PreloadDates(DateTime start, DateTime end, VCalendar VCal, TimeSpan UserTimeZoneBias)
    {
      // Reloading is skipped only for the exact same range; any other range recalculates and
      // replaces the cache.
      if (preloadedstart == start && preloadedend == end)
        return;


      // The duration is captured before the dates so both cache fields describe the same state of
      // the event.
      cachedDuration = Duration;
      preloadeddates = DatesInRange(start, end, VCal, UserTimeZoneBias);
      preloadedstart = start;
      preloadedend = end;
    }
    
    /// <summary>
    /// Sorter by Recurrence
    /// </summary>
    public class EventDataRecurrenceComparer : IComparer<Event>
    {
      private bool desc;

      /// <summary>
      /// Sorter by Recurrence
      /// </summary>
      /// <param name="Descending">True if sorting descending, false if ascending.</param>
      public EventDataRecurrenceComparer(bool Descending)
      {
        desc = Descending;
      }

      public int Compare(Event x, Event y)
      {
        if (desc)
          return y.RRule.Frequency.CompareTo(x.RRule.Frequency);
        
        return x.RRule.Frequency.CompareTo(y.RRule.Frequency);
      }
    }
    
    /// <summary>
    /// Sorter by Subject
    /// </summary>
    public class EventDataSubjectComparer : IComparer<Event>
    {
      private bool desc;

      /// <summary>
      /// Sorter by Subject
      /// </summary>
      /// <param name="Descending">True if sorting descending, false if ascending.</param>
      public EventDataSubjectComparer(bool Descending)
      {
        desc = Descending;
      }

      public int Compare(Event x, Event y)
      {
        if (desc)
          return y.Summary.CompareTo(x.Summary);
        
        return x.Summary.CompareTo(y.Summary);
      }
    }
    
    /// <summary>
    /// Sorter by Start Time
    /// </summary>
    public class EventDataStartTimeComparer : IComparer<Event>
    {
      private bool desc;

      /// <summary>
      /// Sorter by Start Time
      /// </summary>
      /// <param name="Descending">True if sorting descending, false if ascending.</param>
      public EventDataStartTimeComparer(bool Descending)
      {
        desc = Descending;
      }

      public int Compare(Event x, Event y)
      {
        if (desc)
          return y.DateStart.Date.CompareTo(x.DateStart.Date);
        
        return x.DateStart.Date.CompareTo(y.DateStart.Date);
      }
    }
    
    /// <summary>
    /// Sorter by End Time
    /// </summary>
    public class EventDataEndTimeComparer : IComparer<Event>
    {
      private bool desc;

      /// <summary>
      /// Sorter by End Time
      /// </summary>
      /// <param name="Descending">True if sorting descending, false if ascending.</param>
      public EventDataEndTimeComparer(bool Descending)
      {
        desc = Descending;
      }

      public int Compare(Event x, Event y)
      {
        if (desc)
          return y.DateEnd.Date.CompareTo(x.DateEnd.Date);
        
        return x.DateEnd.Date.CompareTo(y.DateEnd.Date);
      }
    }
    
    /// <summary>
    /// Sorter by Location
    /// </summary>
    public class EventDataLocationComparer : IComparer<Event>
    {
      private bool desc;

      /// <summary>
      /// Sorter by Location
      /// </summary>
      /// <param name="Descending">True if sorting descending, false if ascending.</param>
      public EventDataLocationComparer(bool Descending)
      {
        desc = Descending;
      }

      public int Compare(Event x, Event y)
      {
        if (desc)
          return y.Location.CompareTo(x.Location);
        
        return x.Location.CompareTo(y.Location);
      }
    }
    
    /// <summary>
    /// Sorter by Number of Attendees
    /// </summary>
    public class EventDataNumAtnComparer : IComparer<Event>
    {
      private bool desc;

      /// <summary>
      /// Sorter by Number of Attendees
      /// </summary>
      /// <param name="Descending">True if sorting descending, false if ascending.</param>
      public EventDataNumAtnComparer(bool Descending)
      {
        desc = Descending;
      }

      public int Compare(Event x, Event y)
      {
        if (desc)
          return y.AttendeeList.Count.CompareTo(x.AttendeeList.Count);
        
        return x.AttendeeList.Count.CompareTo(y.AttendeeList.Count);
      }
    }
  }
}
