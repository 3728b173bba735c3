/*
 * Tests the iCalendar and vCard classes against files in Standards/Data, round-tripping them
 * through Save or ToString and then Parse. The calendar tests also cover recurrence expansion,
 * alarm times, time-zone conversion and sorting events with each comparer. Most expected times are
 * UTC, produced after the calendar converts wall-clock times through its America/New_York zone.
 * WithEvent adds a third event to the calendar file's text, so tests reach it as EventList[2]
 * while that zone stays available. CardTests reuses DataFile to load card.vcf and checks parsing,
 * editing and saving a card.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvbeDex.Standards.Calendaring;
using EvbeDex.Standards.Contacts;
using Xunit;

namespace EvbeDex.Tests.Standards
{
    public class CalendarTests
    {
        public static string DataFile(string name)
        {
            // Data files are found relative to the test assembly's folder; CardTests uses this as
            // well.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Standards", "Data", name);
        }

        private static DateTime Utc(int year, int month, int day, int hour, int minute = 0)
        {
            // Kind stays Unspecified; DateTime equality compares ticks only, so these values equal
            // results of any Kind that show the same clock time.
            return new DateTime(year, month, day, hour, minute, 0);
        }

        /// <summary>The test calendar (with its America/New_York zone) and one more event, its third</summary>
        private static VCalendar WithEvent(params string[] lines)
        {
            // The lines are joined with CRLF, wrapped in BEGIN and END:VEVENT, and spliced in just
            // before END:VCALENDAR, so the new event joins the calendar that already holds the
            // zone.
            return VCalendar.Parse(File.ReadAllText(DataFile("calendar.ics")).Replace("END:VCALENDAR", "BEGIN:VEVENT\r\n" + string.Join("\r\n", lines) + "\r\nEND:VEVENT\r\nEND:VCALENDAR"));
        }

        [Fact]
        public void CalendarsParseSaveAndParseAgain()
        {
            VCalendar calendar = VCalendar.Load(DataFile("calendar.ics"));
            string file = Path.GetTempFileName();
            // The loop runs the same checks on the loaded and the reparsed calendar, so anything
            // Save drops fails on the second pass.
            calendar.Save(file);
            VCalendar again = VCalendar.Parse(File.ReadAllText(file));
            File.Delete(file);
            foreach (VCalendar c in new[] { calendar, again })
            {
                Assert.Equal(MethodTypes.Request, c.Method);
                // Counts in order: events, to-dos, journals, free/busy blocks and time zones.
                Assert.Equal(new[] { 2, 1, 1, 1, 1 }, new[] { c.EventList.Count, c.TodoList.Count, c.JournalList.Count, c.FreeBusyList.Count, c.TimeZoneList.Count });
                Event meeting = c.EventList[0];
                Assert.Equal("Team meeting", meeting.Summary);
                Assert.Equal("Room 1", meeting.Location);
                // DateStart.Date keeps the wall-clock time as written, with the zone name held
                // separately in upper case; the end agrees with start plus Duration, 9:00 plus 90
                // minutes giving 10:30.
                Assert.Equal(new DateTime(2024, 1, 2, 9, 0, 0), meeting.DateStart.Date);
                Assert.Equal("AMERICA/NEW_YORK", meeting.DateStart.TimeZone);
                Assert.Equal(TimeSpan.FromMinutes(90), meeting.Duration);
                Assert.Equal(new DateTime(2024, 1, 2, 10, 30, 0), meeting.DateEnd.Date);
                Assert.Equal("mailto:alice@example.com", meeting.OrganizedBy.Address);
                Assert.Equal(new[] { "mailto:bob@example.com", "mailto:carol@example.com" }, new[] { meeting.AttendeeList[0].Address, meeting.AttendeeList[1].Address });
                Assert.Equal(RecurringRule.FrequencyTypes.Weekly, meeting.RRule.Frequency);
                Assert.Equal(6, meeting.RRule.Count);
                // AlarmCSV holds the alarm's attendee address; ReminderTimeSpan is negative
                // because the reminder comes before the start.
                Assert.Equal("mailto:alice@example.com", meeting.AlarmCSV);
                Assert.Equal(TimeSpan.FromMinutes(-15), meeting.ReminderTimeSpan);
                // The to-do's summary is read from its serialized SUMMARY line; Substring(8) skips
                // the eight characters of "SUMMARY:".
                Assert.Equal("Write report", c.TodoList[0].ToString().Split(new[] { "\r\n" }, StringSplitOptions.None).Single(l => l.StartsWith("SUMMARY:")).Substring(8));
                Assert.Equal("Notes", c.JournalList[0].Summary);
                Assert.Contains("FREEBUSY:20240110T090000Z/20240110T100000Z", c.FreeBusyList[0].ToString());
                Assert.Equal("America/New_York", c.TimeZoneList[0].TZID);
            }
            // An index past the last event returns null instead of throwing.
            Assert.Null(calendar.EventList[2]);
            // Text with no calendar in it gives an empty event list, not an exception.
            Assert.Equal(0, VCalendar.Parse("nothing here").EventList.Count);

            // A blank line doesn't end a loaded file; repeated FREEBUSY lines all stay; an edited
            // numbered weekday stays numbered.
            string text = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:1\r\nEND:VEVENT\r\n\r\nBEGIN:VEVENT\r\nSUMMARY:2\r\nEND:VEVENT\r\n"
                + "BEGIN:VEVENT\r\nSUMMARY:3\r\nDTSTART:20240109T070000Z\r\nRRULE:FREQ=MONTHLY;BYDAY=2TU;COUNT=5\r\nEND:VEVENT\r\nBEGIN:VFREEBUSY\r\n"
                + "FREEBUSY:20240304T140000Z/PT1H,20240305T090000Z/PT2H\r\nFREEBUSY;FBTYPE=BUSY-TENTATIVE:20240306T130000Z/20240306T150000Z\r\nEND:VFREEBUSY\r\nEND:VCALENDAR\r\n";
            File.WriteAllText(file, text);
            VCalendar blank = VCalendar.Load(file);
            File.Delete(file);
            // Load from a file and Parse from text must agree even with a blank line between
            // events.
            Assert.Equal(VCalendar.Parse(text).EventList.Count, blank.EventList.Count);
            Assert.Equal(3, blank.EventList.Count);
            string busy = blank.FreeBusyList[0].ToString();
            Assert.Contains("FREEBUSY:20240304T140000Z/PT1H,20240305T090000Z/PT2H", busy);
            Assert.Contains("FREEBUSY;FBTYPE=BUSY-TENTATIVE:20240306T130000Z/20240306T150000Z", busy);
            // Changing Count rewrites the RRULE, which must still end in BYDAY=2TU, the second
            // Tuesday, and not a plain TU.
            blank.EventList[2].RRule.Count = 6;
            string rrule = blank.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None).Single(l => l.StartsWith("RRULE:"));
            Assert.Contains("COUNT=6", rrule);
            Assert.EndsWith(";BYDAY=2TU", rrule);
        }

        [Fact]
        public void ComponentsAddedAreWrittenOut()
        {
            VCalendar calendar = VCalendar.Parse("BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n");
            Event added = new Event { Summary = "Added", Location = "Here" };
            added.DateStart = new DateTimeZone(new DateTime(2024, 5, 1, 8, 0, 0), "UTC");
            added.Duration = TimeSpan.FromHours(2);
            // The arguments give frequency, interval and count: every 2 days, 3 times, so the
            // occurrences fall two and four days after the start.
            added.RRule = new RecurringRule(RecurringRule.FrequencyTypes.Daily, 2, 3);
            added.AttendeeList.Add(new Attendee("Dan", RoleTypes.ReqParticipant, "mailto:dan@example.com"));
            calendar.EventList.Add(added);
            // The edit made after Add still appears in the output, so the list holds the event
            // object itself, not a copy.
            added.Location = "There";
            calendar.JournalList.Add(new Journal { Summary = "Diary" });
            // ToString serializes the whole calendar and Parse reads it back, so every check below
            // is on the round-tripped copy.
            VCalendar copy = VCalendar.Parse(calendar.ToString());
            Event read = copy.EventList[0];
            Assert.Equal("There", read.Location);
            Assert.Equal(TimeSpan.FromHours(2), read.Duration);
            Assert.Equal(1, read.AttendeeList.Count);
            Assert.Equal(new[] { Utc(2024, 5, 1, 8), Utc(2024, 5, 3, 8), Utc(2024, 5, 5, 8) }, read.DatesInRange(new DateTime(2024, 1, 1), new DateTime(2025, 1, 1), copy, TimeSpan.Zero));
            Assert.Equal("Diary", copy.JournalList[0].Summary);
            // Indexing twice returns the same object, so edits made through EventList[0] persist.
            Assert.Same(calendar.EventList[0], calendar.EventList[0]);

            // A rule set back to no recurrence leaves the single occurrence.
            RecurringRule rule = read.RRule;
            rule.Frequency = RecurringRule.FrequencyTypes.None;
            // No RRULE line is written once Frequency is None; DefaultIfEmpty turns that absence
            // into an empty string so Single still succeeds.
            Assert.Equal("", read.ToString().Split('\n').Where(l => l.StartsWith("RRULE")).Select(l => l.Trim()).DefaultIfEmpty("").Single());
            Assert.Equal(new[] { Utc(2024, 5, 1, 8) }, read.DatesInRange(new DateTime(2024, 1, 1), new DateTime(2025, 1, 1), copy, TimeSpan.Zero));
            Assert.Equal("Once", read.RecurringFrequency);

            // Whole weeks and an hour keep the hour; an event with no TRANSP is opaque.
            read.Duration = new TimeSpan(14, 1, 0, 0);
            Assert.Equal(new TimeSpan(14, 1, 0, 0), VCalendar.Parse(copy.ToString()).EventList[0].Duration);
            Assert.Equal(Transparencies.Opaque, read.Transparent);

            // Parameters separated by commas are each read; a quoted-printable underscore stays one.
            VCalendar encoded = WithEvent("DTSTART:20240101T090000Z", "SUMMARY;ENCODING=QUOTED-PRINTABLE,CHARSET=UTF-8:caf=C3=A9_au_lait");
            // =C3=A9 decodes as UTF-8 under CHARSET into é, and the underscores stay underscores.
            Assert.Equal("caf\u00e9_au_lait", encoded.EventList[2].Summary);
        }

        [Fact]
        public void RecurrenceRulesExpandAndDescribe()
        {
            DateTime start = new DateTime(2024, 1, 1, 9, 0, 0);
            RecurringRule daily = new RecurringRule(RecurringRule.FrequencyTypes.Daily, 2, 3);
            // Interval 2 and count 3 give three dates two days apart, and the first is start
            // itself.
            Assert.Equal(new[] { start, start.AddDays(2), start.AddDays(4) }, daily.GetDates(start));

            RecurringRule weekly = new RecurringRule(RecurringRule.FrequencyTypes.Weekly, 1, 4);
            // start is a Monday, so with Monday and Wednesday set, the four occurrences are start,
            // +2 days, then the same two days a week later at +7 and +9.
            weekly.SetDays(DayOfWeek.Monday, DayOfWeek.Wednesday);
            Assert.Equal(new[] { start, start.AddDays(2), start.AddDays(7), start.AddDays(9) }, weekly.GetDates(start));
            Assert.Equal("The first 4 occurrences of: every Monday and Wednesday at 9:00:00 AM, every week.", weekly.Describe(start));

            RecurringRule lastFriday = new RecurringRule(RecurringRule.FrequencyTypes.Monthly, 1, 3);
            // -1 selects the last such weekday of the month; start is a Monday and not a last
            // Friday, so the series begins at the month's last Friday.
            lastFriday.SetXthDays(new XthDay(DayOfWeek.Friday, -1));
            Assert.Equal(new[] { new DateTime(2024, 1, 26, 9, 0, 0), new DateTime(2024, 2, 23, 9, 0, 0), new DateTime(2024, 3, 29, 9, 0, 0) }, lastFriday.GetDates(start));

            RecurringRule fifteenth = new RecurringRule(RecurringRule.FrequencyTypes.Monthly, 1, 3);
            fifteenth.SetMonthDays(15);
            // The filter drops start itself, which is not on the 15th, and the next three dates
            // must all fall on day 15.
            Assert.Equal(new[] { 15, 15, 15 }, fifteenth.GetDates(start).Where(d => d > start).Take(3).Select(d => d.Day));

            // Starting on the 31st, a monthly rule lands only in months that have a 31st day, so
            // four dates fall in months 1, 3, 5 and 7, and shorter months are skipped instead of
            // clamped.
            RecurringRule monthEnd = new RecurringRule(RecurringRule.FrequencyTypes.Monthly, 1, 4);
            DateTime jan31 = new DateTime(2024, 1, 31, 10, 0, 0);
            Assert.Equal(new[] { 1, 3, 5, 7 }, monthEnd.GetDates(jan31).Select(d => d.Month));

            // This constructor takes an end date instead of a count; from a March start, three
            // yearly dates come before the June end and a fourth would come after it.
            RecurringRule yearly = new RecurringRule(RecurringRule.FrequencyTypes.Yearly, 1, new DateTime(2026, 6, 1));
            DateTime march = new DateTime(2024, 3, 10, 8, 0, 0);
            Assert.Equal(new[] { march, march.AddYears(1), march.AddYears(2) }, yearly.GetDates(march));
            Assert.Contains("every year", yearly.Describe(march));

            VCalendar calendar = VCalendar.Load(DataFile("calendar.ics"));
            Event meeting = calendar.EventList[0];
            // The meeting's 9:00 New York time is 14:00 UTC in winter (UTC-5); these six dates are
            // its Tuesday and Thursday occurrences over three weeks.
            DateTime[] all = { Utc(2024, 1, 2, 14), Utc(2024, 1, 4, 14), Utc(2024, 1, 9, 14), Utc(2024, 1, 11, 14), Utc(2024, 1, 16, 14), Utc(2024, 1, 18, 14) };
            Assert.Equal(all, meeting.DatesInRange(new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), calendar, TimeSpan.Zero));
            // A window from the 9th to the 12th keeps only the third and fourth occurrences.
            Assert.Equal(all.Skip(2).Take(2), meeting.DatesInRange(new DateTime(2024, 1, 9), new DateTime(2024, 1, 12), calendar, TimeSpan.Zero));
            // The last argument shifts every result: -5 hours moves the 14:00 UTC occurrence back
            // to 9:00.
            Assert.Equal(new[] { all[0].AddHours(-5) }, meeting.DatesInRange(new DateTime(2024, 1, 2), new DateTime(2024, 1, 3), calendar, TimeSpan.FromHours(-5)));
            // PreloadDates fills the dates for the window ahead of time; the event stays the same
            // object in the list, and later range queries must give the same answers.
            meeting.PreloadDates(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1), calendar, TimeSpan.Zero);
            Assert.Same(meeting, calendar.EventList[0]);
            Assert.Equal(all.Skip(2).Take(2), calendar.EventList[0].DatesInRange(new DateTime(2024, 1, 9), new DateTime(2024, 1, 12), calendar, TimeSpan.Zero));
            // RecurringFrequency gives the rule's frequency name, or Once for an event with no
            // recurrence.
            Assert.Equal("Weekly", meeting.RecurringFrequency);
            Assert.Equal("Once", calendar.EventList[1].RecurringFrequency);

            // UNTIL ends the series, the window's end ends it sooner, and every other year keeps its month.
            DateTime from = new DateTime(2023, 12, 1), to = new DateTime(2024, 2, 1);
            VCalendar until = WithEvent("DTSTART:20240101T090000Z", "RRULE:FREQ=DAILY;INTERVAL=3;UNTIL=20240110T000000Z");
            // Every 3 days from the 1st at 9:00 gives the 1st, 4th and 7th; the 10th at 9:00 is
            // after UNTIL, which is midnight that day, so it is left out.
            Assert.Equal(new[] { Utc(2024, 1, 1, 9), Utc(2024, 1, 4, 9), Utc(2024, 1, 7, 9) }, until.EventList[2].DatesInRange(from, to, until, TimeSpan.Zero));
            VCalendar window = WithEvent("DTSTART:20240126T150000Z", "RRULE:FREQ=MONTHLY;BYDAY=-1FR;UNTIL=20240628T150000Z");
            // This overload takes a start and a window: the rule runs on through June, but only
            // the last Fridays inside February and March fall in the window, and the start itself
            // falls before it.
            Assert.Equal(new[] { Utc(2024, 2, 23, 15), Utc(2024, 3, 29, 15) }, window.EventList[2].RRule.GetDates(Utc(2024, 1, 26, 15), new DateTime(2024, 2, 1), new DateTime(2024, 3, 31)));
            RecurringRule everyOtherYear = new RecurringRule(RecurringRule.FrequencyTypes.Yearly, 2, 3);
            // Interval 2 with count 3 gives the start year, then two and four years later.
            Assert.Equal(new[] { 2024, 2026, 2028 }, everyOtherYear.GetDates(new DateTime(2024, 6, 15, 10, 0, 0)).Select(d => d.Year));

            // Each occurrence keeps 10:00 in New York across the change to daylight-saving time.
            VCalendar newYork = WithEvent("DTSTART;TZID=America/New_York:20240220T100000", "RRULE:FREQ=WEEKLY;BYDAY=TU,TH;COUNT=8");
            // 10:00 in New York is 15:00 UTC before daylight saving starts and 14:00 UTC after it,
            // so the last two occurrences move an hour earlier in UTC.
            DateTime[] spring = { Utc(2024, 2, 20, 15), Utc(2024, 2, 22, 15), Utc(2024, 2, 27, 15), Utc(2024, 2, 29, 15), Utc(2024, 3, 5, 15), Utc(2024, 3, 7, 15),
                Utc(2024, 3, 12, 14), Utc(2024, 3, 14, 14) };
            Assert.Equal(spring, newYork.EventList[2].DatesInRange(new DateTime(2024, 2, 1), new DateTime(2024, 4, 1), newYork, TimeSpan.Zero));
            newYork.EventList[2].PreloadDates(new DateTime(2024, 2, 1), new DateTime(2024, 4, 1), newYork, TimeSpan.Zero);
            // After preloading the wider window, a narrower query from the 7th on returns the last
            // three occurrences.
            Assert.Equal(spring.Skip(5), newYork.EventList[2].DatesInRange(new DateTime(2024, 3, 7), new DateTime(2024, 3, 20), newYork, TimeSpan.Zero));
            VCalendar untilNewYork = WithEvent("DTSTART;TZID=America/New_York:20240220T100000", "RRULE:FREQ=DAILY;UNTIL=20240222T120000Z");
            // UNTIL is in UTC: 12:00 UTC on the 22nd comes before that day's 15:00 UTC occurrence,
            // so only the 20th and 21st remain.
            Assert.Equal(spring.Take(1).Concat(new[] { Utc(2024, 2, 21, 15) }), untilNewYork.EventList[2].DatesInRange(new DateTime(2024, 2, 1), new DateTime(2024, 4, 1), untilNewYork, TimeSpan.Zero));

            // A daily rule limited to a month steps by the day; a year day a year lacks is looked for in the next.
            VCalendar january = WithEvent("DTSTART:20240101T090000Z", "RRULE:FREQ=DAILY;BYMONTH=1;COUNT=3");
            // BYMONTH limits the days without replacing the daily step, so three consecutive
            // January days come out, not one day per month.
            Assert.Equal(new[] { Utc(2024, 1, 1, 9), Utc(2024, 1, 2, 9), Utc(2024, 1, 3, 9) }, january.EventList[2].DatesInRange(from, to, january, TimeSpan.Zero));
            VCalendar leapDay = WithEvent("DTSTART:20240101T090000Z", "RRULE:FREQ=YEARLY;BYYEARDAY=366");
            // Day 366 exists only in a leap year, where it is the last day of the year; the next
            // one found is four years later, inside a window that ends the following June.
            Assert.Equal(new[] { Utc(2024, 12, 31, 9), Utc(2028, 12, 31, 9) }, leapDay.EventList[2].DatesInRange(from, new DateTime(2029, 6, 1), leapDay, TimeSpan.Zero));
        }

        [Fact]
        public void AlarmsFireRelativeToEachOccurrenceOrAtTheirTime()
        {
            VCalendar calendar = VCalendar.Load(DataFile("calendar.ics"));
            Event meeting = calendar.EventList[0], launch = calendar.EventList[1];
            // The meeting's alarm is relative to each occurrence, while the launch's alarm has an
            // absolute trigger time.
            Alarm relative = meeting.AlarmList[0];
            Assert.False(relative.Trigger.UseAbsolute);
            Assert.Equal("EMAIL", relative.Action);
            Assert.Equal(0, relative.Repeat);
            Alarm absolute = launch.AlarmList[0];
            Assert.True(absolute.Trigger.UseAbsolute);
            Assert.Equal(Utc(2024, 3, 15, 8), absolute.Trigger.Absolute);

            // The occurrence on the 9th is at 14:00 UTC and the trigger is 15 minutes before it,
            // giving 13:45; after the series ends there is no next alert, so the call returns
            // DateTime.MinValue.
            Assert.Equal(Utc(2024, 1, 9, 13, 45), meeting.GetNextAlertInRange(Utc(2024, 1, 9, 0), Utc(2024, 1, 31, 0), calendar));
            Assert.Equal(DateTime.MinValue, meeting.GetNextAlertInRange(Utc(2024, 2, 1, 0), Utc(2024, 3, 1, 0), calendar));
            // Returns the occurrence time, 14:00, when its 13:45 alert falls inside the window,
            // not the alert time itself.
            Assert.Equal(Utc(2024, 1, 4, 14), meeting.GetAlertsInRange(Utc(2024, 1, 4, 13, 40), Utc(2024, 1, 4, 13, 50), calendar));
            // With true as the last argument, the occurrences come back latest first, the 11th
            // before the 9th.
            Assert.Equal(new[] { Utc(2024, 1, 11, 14), Utc(2024, 1, 9, 14) }, meeting.GetAllAlertsInRange(Utc(2024, 1, 9, 0), Utc(2024, 1, 12, 0), calendar, TimeSpan.Zero, true));
            // The event with the absolute trigger yields nothing from this method, even over a
            // window that contains its trigger.
            Assert.Empty(launch.GetAllAlertsInRange(Utc(2024, 1, 1, 0), Utc(2024, 12, 1, 0), calendar, TimeSpan.Zero, true));
            Assert.Equal(Utc(2024, 3, 15, 8), launch.GetNextAlertInRange(Utc(2024, 3, 1, 0), Utc(2024, 3, 31, 0), calendar));
            SortedList alerts = new SortedList();
            // This overload adds into a SortedList passed by ref, with the Alarm as the value; its
            // key here is 12:00, not the 08:00 trigger time.
            launch.GetAlertsInRange(Utc(2024, 3, 15, 7), Utc(2024, 3, 15, 13), calendar, ref alerts);
            Assert.Equal(new object[] { Utc(2024, 3, 15, 12) }, alerts.Keys.Cast<object>());
            Assert.Equal("DISPLAY", ((Alarm)alerts.GetByIndex(0)).Action);

            // The next alert is the earliest one, whatever the order of the alarms.
            VCalendar two = WithEvent("DTSTART;TZID=America/New_York:20240220T100000", "RRULE:FREQ=WEEKLY;BYDAY=TU,TH;COUNT=8",
                "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER:-PT10M", "END:VALARM", "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER:-PT1H", "END:VALARM");
            // Occurrence at 15:00 UTC with alarms at -10 minutes and -1 hour: the earlier alert,
            // 14:00, is returned even though that alarm is listed second.
            Assert.Equal(Utc(2024, 2, 20, 14), two.EventList[2].GetNextAlertInRange(new DateTime(2024, 2, 20), new DateTime(2024, 2, 21), two));
        }

        [Fact]
        public void TimeZonesAdjustWallClockTimes()
        {
            VCalendar calendar = VCalendar.Load(DataFile("calendar.ics"));
            VTimeZone newYork = calendar.TimeZoneList[0];
            // Adjust converts New York wall time to UTC: +5 hours in winter and +4 in summer.
            Assert.Equal(Utc(2024, 1, 15, 14), newYork.Adjust(new DateTime(2024, 1, 15, 9, 0, 0)));
            Assert.Equal(Utc(2024, 7, 15, 13), newYork.Adjust(new DateTime(2024, 7, 15, 9, 0, 0)));
            // Around the spring-forward change, 1:59 is still standard time (+5, giving 6:59) and
            // 3:00 is daylight time (+4, giving 7:00), so the skipped hour becomes one minute in
            // UTC.
            Assert.Equal(Utc(2024, 3, 10, 6, 59), newYork.Adjust(new DateTime(2024, 3, 10, 1, 59, 0)));
            Assert.Equal(Utc(2024, 3, 10, 7), newYork.Adjust(new DateTime(2024, 3, 10, 3, 0, 0)));
            // The zone is found by name ignoring case: 9:00 in summer is 13:00 UTC, plus the
            // 2-hour offset gives 15:00. For UTC only the offset is added, and LOCAL returns the
            // time unchanged, without the offset.
            Assert.Equal(Utc(2024, 7, 1, 15), calendar.Adjust(new DateTimeZone(new DateTime(2024, 7, 1, 9, 0, 0), "america/new_york"), TimeSpan.FromHours(2)));
            Assert.Equal(Utc(2024, 7, 1, 11), calendar.Adjust(new DateTimeZone(Utc(2024, 7, 1, 9), "UTC"), TimeSpan.FromHours(2)));
            Assert.Equal(Utc(2024, 7, 1, 9), calendar.Adjust(new DateTimeZone(Utc(2024, 7, 1, 9), "LOCAL"), TimeSpan.FromHours(2)));
            // Adjust2 takes no offset: the named zone turns a winter 9:00 into 14:00, while UTC
            // and an unknown zone name leave the time as it is.
            Assert.Equal(Utc(2024, 1, 1, 14), calendar.Adjust2(new DateTimeZone(new DateTime(2024, 1, 1, 9, 0, 0), "AMERICA/NEW_YORK")));
            Assert.Equal(Utc(2024, 1, 1, 9), calendar.Adjust2(new DateTimeZone(Utc(2024, 1, 1, 9), "UTC")));
            Assert.Equal(Utc(2024, 1, 1, 9), calendar.Adjust2(new DateTimeZone(Utc(2024, 1, 1, 9), "ELSEWHERE")));
        }

        [Fact]
        public void EventsSortByEachComparer()
        {
            List<Event> events = new List<Event>();
            foreach (var spec in new[] { Tuple.Create("b", "Room 2", 3, 2), Tuple.Create("a", "Room 9", 1, 0), Tuple.Create("c", "Room 1", 2, 1) })
            {
                Event e = new Event { Summary = spec.Item1, Location = spec.Item2 };
                e.DateStart = new DateTimeZone(new DateTime(2024, 1, spec.Item3, 9, 0, 0), "UTC");
                // End days are 7, 9 and 8 for starts 3, 1 and 2, so end order differs from start
                // order; Item4 sets both the attendee count and the frequency value.
                e.DateEnd = new DateTimeZone(new DateTime(2024, 1, 10 - spec.Item3, 9, 0, 0), "UTC");
                for (int i = 0; i < spec.Item4; i++)
                    e.AttendeeList.Add(new Attendee("x", RoleTypes.ReqParticipant, "mailto:x" + i + "@example.com"));
                e.RRule = new RecurringRule((RecurringRule.FrequencyTypes)spec.Item4, 1, 2);
                events.Add(e);
            }
            // List.Sort works in place, so each comparer starts from the order the previous one
            // left; the result lists the summaries in the new order.
            Func<IComparer<Event>, string> order = comparer => { events.Sort(comparer); return string.Concat(events.Select(e => e.Summary)); };
            Assert.Equal("abc", order(new Event.EventDataSubjectComparer(false)));
            Assert.Equal("cba", order(new Event.EventDataSubjectComparer(true)));
            // Start days are 1 for a, 2 for c and 3 for b.
            Assert.Equal("acb", order(new Event.EventDataStartTimeComparer(false)));
            // End days are 7 for b, 8 for c and 9 for a.
            Assert.Equal("bca", order(new Event.EventDataEndTimeComparer(false)));
            // Locations sort as text: Room 1, Room 2, Room 9.
            Assert.Equal("cba", order(new Event.EventDataLocationComparer(false)));
            // true gives descending order: 2, 1 and 0 attendees for b, c and a.
            Assert.Equal("bca", order(new Event.EventDataNumAtnComparer(true)));
            Assert.Equal("acb", order(new Event.EventDataRecurrenceComparer(false)));
        }
    }

    public class CardTests
    {
        [Fact]
        public void CardsParseEditSaveAndParseAgain()
        {
            VCard card = VCard.Load(CalendarTests.DataFile("card.vcf"));
            Assert.False(card.IsEmpty);
            Assert.Equal("Dr. Jane Q. Doe", card.FormattedName);
            Assert.Equal(new[] { "Jane", "Doe", "Dr.", "PhD" }, new[] { card.Name.GivenName, card.Name.FamilyName, card.Name.Prefix, card.Name.Suffix });
            // The preferred address is one of the two entries in AllEmails.
            Assert.Equal("jane@example.com", card.PreferedEmail.EmailAddress);
            Assert.Equal(2, card.AllEmails.Count);
            Assert.Equal("+1-555-0100", card.WorkPhone.TelephoneNumber);
            Assert.Equal("+1-555-0199", card.CellPhone.TelephoneNumber);
            Assert.Equal(new[] { "1 Main St", "Springfield", "62701" }, new[] { card.WorkAddress.StreetAddress, card.WorkAddress.City, card.WorkAddress.PostalCode });
            Assert.Equal(new[] { "Example Corp", "Research" }, new[] { card.Org.Name, card.Org.Department });
            Assert.Equal(new DateTime(1980, 4, 5), card.BDay);

            card.Title = "Director";
            card.Note = "Edited";
            // AllEmails is the card's own list: the address added here appears in the reparsed
            // count of 3 and in the written EMAIL line.
            card.AllEmails.Add(new Email("jq@work.example"));
            card.BDay = new DateTime(1975, 11, 30);
            string file = Path.GetTempFileName();
            card.Save(file);
            // The card is saved to a file and that file's text is parsed, so these checks cover
            // what Save writes.
            VCard again = VCard.Parse(File.ReadAllText(file));
            File.Delete(file);
            Assert.Equal("Director", again.Title);
            Assert.Equal("Edited", again.Note);
            Assert.Equal(3, again.AllEmails.Count);
            Assert.Equal("Dr. Jane Q. Doe", again.FormattedName);
            Assert.Equal(new DateTime(1975, 11, 30), again.BDay);
            // The added address is written with no TYPE parameter, as a bare EMAIL line between
            // CRLFs.
            Assert.Contains("\r\nEMAIL:jq@work.example\r\n", again.ToString());
            Assert.Equal("jq@work.example", again.AllEmails[2].EmailAddress);

            Assert.True(VCard.Parse("no card here").IsEmpty);
            // The temporary file was deleted above, so loading the missing file gives an empty
            // card instead of throwing.
            Assert.True(VCard.Load(file).IsEmpty);
            // A card with only BEGIN, VERSION and END counts as not empty.
            Assert.False(VCard.Parse("BEGIN:VCARD\r\nVERSION:3.0\r\nEND:VCARD\r\n").IsEmpty);

            // A blank line, a nested card and a quoted-printable underscore are read; a typed entry
            // looked up twice is one entry; an address's type from the card is removed; no birthday is stored.
            File.WriteAllText(file, "BEGIN:VCARD\r\nVERSION:2.1\r\nFN:Al\r\n\r\nNOTE;ENCODING=QUOTED-PRINTABLE:snake_case\r\nTEL;TYPE=WORK:1\r\n"
                + "BEGIN:VCARD\r\nFN:Agent\r\nEND:VCARD\r\nADR;TYPE=WORK:;;1 Main St;Town;;1;US\r\nEND:VCARD\r\n");
            VCard loaded = VCard.Load(file);
            File.Delete(file);
            Assert.Equal("snake_case", loaded.Note);
            Assert.Equal(1, loaded.AllTelephones.Count);
            loaded.AllTelephones.Clear();
            Assert.Equal(0, loaded.AllTelephones.Count);
            // After Clear, reading HomePhone twice adds one empty entry, so the count goes back to
            // 1 and the two empty numbers join to an empty string.
            Assert.Equal("", loaded.HomePhone.TelephoneNumber + loaded.HomePhone.TelephoneNumber);
            Assert.Equal(1, loaded.AllTelephones.Count);
            Address work = loaded.WorkAddress;
            // RemoveType takes the enum value; the Types list must then lack the WORK text that
            // came from the card.
            work.RemoveType(AddressTypes.Work);
            Assert.DoesNotContain("WORK", work.Types);
            // An unset birthday reads as year 1, the date of DateTime.MinValue, and no BDAY line
            // is written.
            Assert.Equal(new DateTime(1, 1, 1), loaded.BDay);
            Assert.DoesNotContain("BDAY", loaded.ToString());

            // A value is encoded once; a long quoted-printable one comes back without added spaces;
            // a date in the extended form is read.
            Assert.Equal("CATEGORIES:a\\\\b", new VCardTextValueList("a\\b", null) { Type = "CATEGORIES" }.ToString());
            // A long note made of a first line and 40 repeated words must come back from ToString
            // and Parse character for character.
            string note = "line one\r\n" + string.Join(" ", Enumerable.Repeat("word", 40));
            loaded.Note = note;
            Assert.Equal(note, VCard.Parse(loaded.ToString()).Note);
            // The extended form with dashes, colons and a trailing Z is read to its clock time,
            // 10:30.
            Assert.Equal(new DateTime(2024, 1, 5, 10, 30, 0), new VCardDate("2024-01-05T10:30:00Z", null).Date);
        }
    }
}
