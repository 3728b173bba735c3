/*
 * Holds one time zone's rules, a base bias plus standard and daylight biases in minutes and two
 * month/weekday/week-number transition patterns, and uses them to convert between UTC and local
 * time. Each conversion first decides whether daylight time applies. GetBorderDate turns each
 * pattern into a concrete date for the input's year, and GetDaylightBoundaries shifts those dates
 * onto the UTC and local timelines and caches them per year. IsDaylightInternal then tests the
 * input against the pair. An all-zero daylight pattern means the zone has no daylight time.
 * Equality and hashing use Index alone, while sorting parses an offset out of DisplayName.
 */
#region Using Directives

using System;
using System.Collections;
using System.Globalization;
using System.Xml.Serialization;

#endregion

namespace EvbeDex.Common.TimeZone
{
    /// <summary>
    /// This class stores all relevant time zone information
    /// </summary>
    public class TimeZoneInfo : IComparable
    {
        #region Members

        private int index;
        private string displayName = string.Empty;
        private string daylightName = string.Empty;
        private string standardName = string.Empty;
        /// <summary>
        /// Daylight saving time recurrence pattern
        /// </summary>
        public RecurrencePattern DaylightPattern = new RecurrencePattern();
        /// <summary>
        /// Standard time recurrence pattern
        /// </summary>
        public RecurrencePattern StandardPattern = new RecurrencePattern();
        /// <summary>
        /// All three biases are minutes under the convention UTC = local + Bias + BiasStandard (or
        /// BiasDaylight), so ConvertToUtc adds the sums and ConvertFromUtc subtracts them; for
        /// example Bias -60, BiasStandard 0 and BiasDaylight -60 put local time one hour ahead of
        /// UTC in winter and two in summer.
        /// </summary>
        internal int Bias;
        internal int BiasStandard;
        internal int BiasDaylight;
        /// <summary>
        /// Cache of BoundaryData keyed by year, filled by GetDaylightBoundaries; entries are only
        /// ever added, so a year's boundaries reflect the patterns and biases in effect when that
        /// year was first queried.
        /// </summary>
        internal Hashtable daylightBoundaries = new Hashtable();

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the display name
        /// </summary>
        public string DisplayName { 
            get { return displayName; }
            set { displayName = value; }
        }

        /// <summary>
        /// Gets or sets the text representation of the daylight saving time name
        /// </summary>
        public string DaylightName { 
            get { return daylightName; }
            set { daylightName = value; }
        }

        /// <summary>
        /// Gets or sets the text representation of the standard time name
        /// </summary>
        public string StandardName { 
            get { return standardName; }
            set { standardName = value; }
        }

        /// <summary>
        /// Gets or sets the numeric identifier of the time zone
        /// </summary>
        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        /// <summary>
        /// Gets or sets the number of minutes for standard and daylight time bias from utc time
        /// </summary>
        public int UTCBias { 
            get{ return Bias; }
            set{ Bias = value; }
        }

        /// <summary>
        /// Gets or sets the number of minutes for standard time bias from utc time
        /// </summary>
        public int UTCBiasStandard { 
            get{ return BiasStandard; }
            set{ BiasStandard = value; }
        }

        /// <summary>
        /// Gets or sets the number of minutes for daylight saving time bias from utc time
        /// </summary>
        public int UTCBiasDaylight { 
            get{ return BiasDaylight; }
            set{ BiasDaylight = value; }
        }

        #endregion

        #region Constructors and Methods

        /// <summary>
        /// Transition instants for one year as OLE Automation dates: the two FromUtc fields are the
        /// daylight and standard starts on the UTC timeline, used by IsDaylightUtc, and the two
        /// ToUtc fields are the same starts on the local timeline, used by IsDaylightLocal.
        /// </summary>
        internal class BoundaryData 
        {
            public double DaylightFromUtc;
            public double StandardFromUtc;
            public double DaylightToUtc;
            public double StandardToUtc;
        }

        /// <summary>
        /// Create a default time zone object with no pre-set time information
        /// </summary>
        public TimeZoneInfo()
        {
        }

        /// <summary>
        /// This class holds recurrence patterns to describe the time zone information
        /// </summary>
        public class RecurrencePattern
        {
            /// <summary>The year to use for start</summary>
            public int Year;
            /// <summary>The month number to start on</summary>
            public int Month;
            /// <summary>The day of the week to start on (0=sunday, 6=saturday)</summary>
            public int DayOfWeek;
            /// <summary>The week number to start on (1=first occurrance of the day)</summary>
            public int WeekNumber;
            /// <summary>The hour to start on</summary>
            public int Hour;
            /// <summary>The minute to start on</summary>
            public int Minute;
            /// <summary>The second to start on</summary>
            public int Second;
            /// <summary>The millisecond to start on</summary>
            public int Millisecond;

            /// <summary>
            /// Create a default recurrence pattern with no pre-set recurrence rules
            /// </summary>
            public RecurrencePattern() { }
            
            /// <summary>
            /// Create a recurrence pattern
            /// </summary>
            /// <param name="year">The year to start applying the rule</param>
            /// <param name="month">The month to start applying the rule</param>
            /// <param name="dayOfWeek">The day in the week to apply the rule (0=sunday, 6=saturday)</param>
            /// <param name="weekNumber">The week number to apply the rule (1st occurrance, 2nd occurance... of the day of week)</param>
            /// <param name="hour">The hour to start applying the rule</param>
            /// <param name="minute">The minute to start applying the rule</param>
            /// <param name="second">The second to start applying the rule</param>
            /// <param name="millisecond">The millisecond to start applying the rule</param>
            public RecurrencePattern(int year, int month, int dayOfWeek, int weekNumber, int hour, int minute, int second, int millisecond)
            {
                Year = year;
                Month = month;
                DayOfWeek = dayOfWeek;
                WeekNumber = weekNumber;
                Hour = hour;
                Minute = minute;
                Second = second;
                Millisecond = millisecond;
            }
            
            /// <summary>
            /// Determines if the current rule pattern is empty
            /// </summary>
            /// <returns>True if the rule pattern is empty, false otherwise</returns>
            public bool IsEmpty()
            { 
                // An all-zero pattern marks a zone with no daylight rule; IsDaylightUtc and
                // IsDaylightLocal test it before building boundaries, which also keeps a zero
                // Month away from the DateTime constructor in GetBorderDate.
                return (Year == 0 && Month == 0 && DayOfWeek == 0 && 
                    WeekNumber == 0 && Hour == 0 && Minute == 0 && 
                    Second == 0 && Millisecond == 0);
            }

            /// <summary>
            /// Return a string representation of the rule pattern
            /// </summary>
            /// <returns>string representation of rule pattern</returns>
            public override string ToString()
            {
                // The invariant culture and the fixed eight-field comma order make this output
                // readable by Parse, and GetHashCode relies on it covering every field.
                return string.Format(
                    CultureInfo.InvariantCulture, 
                    "{0},{1},{2},{3},{4},{5},{6},{7}", 
                    this.Year,
                    this.Month,
                    this.DayOfWeek,
                    this.WeekNumber,
                    this.Hour,
                    this.Minute,
                    this.Second,
                    this.Millisecond);
            }
            
            /// <summary>
            /// Converts a string representation of a rule to an actual rule object
            /// </summary>
            /// <param name="patternString">string representation of a rule</param>
            /// <returns>A recurrence rule object equivalent to the string representation</returns>
            /// <exception cref="ArgumentException">Rule string representation is not properly formatted</exception>
            public static RecurrencePattern Parse(string patternString)
            {
                // Items beyond the eighth are ignored, and an empty or non-numeric item makes
                // Convert.ToInt32 throw FormatException; for example 0,3,0 fails the length check,
                // while 2024,3,0,5,2,0,0,x passes it and then throws.
                string[] items = patternString.Split(new char[] { ',' });
                if (items.Length < 8) 
                {
                    throw new ArgumentException("Improperly formatted recurrence string", "patternString");
                }
                return new RecurrencePattern(
                    Convert.ToInt32(items[0],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[1],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[2],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[3],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[4],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[5],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[6],CultureInfo.InvariantCulture),
                    Convert.ToInt32(items[7],CultureInfo.InvariantCulture));
            }
            
            /// <summary>
            /// Equality operator.
            /// </summary>
            /// <param name="rc1">First rule</param>
            /// <param name="rc2">Second rule</param>
            /// <returns>True if equal.</returns>
            public static bool operator == (RecurrencePattern rc1, RecurrencePattern rc2)
            {
                // Also covers both arguments being null, so two null patterns compare equal.
                if (ReferenceEquals(rc1, rc2))
                    return true;
                // After the reference check at most one side can be null, which makes the pair
                // unequal; testing with ReferenceEquals avoids recursing into this operator.
                if (ReferenceEquals(rc1, null) || ReferenceEquals(rc2, null))
                    return false;
                return (rc1.Year == rc2.Year && rc1.Month == rc2.Month && rc1.DayOfWeek == rc2.DayOfWeek &&
                    rc1.WeekNumber == rc2.WeekNumber && rc1.Hour == rc2.Hour &&
                    rc1.Minute == rc2.Minute && rc1.Second == rc2.Second && rc1.Millisecond == rc2.Millisecond);
            }
            
            /// <summary>
            /// Not equal operator.
            /// </summary>
            /// <param name="rc1">First rule</param>
            /// <param name="rc2">Second rule</param>
            /// <returns>True is not equal.</returns>
            public static bool operator != (RecurrencePattern rc1, RecurrencePattern rc2)
            {
                return !(rc1 == rc2);
            }
            
            /// <summary>
            /// Determines if two recurrence rules have the same value. This function
            /// returns <B>True</B> if all rule fields of both items are the same.
            /// </summary>
            /// <param name="obj">The object to test against.</param>
            /// <returns>True if the rule fields of the two items are the same.</returns>
            /// <seealso cref="RecurrencePattern.GetHashCode"/>
            public override bool Equals(object obj)
            {
                // An argument that is not a pattern falls back to object reference equality, so
                // null or an object of another type gives false.
                RecurrencePattern p = obj as RecurrencePattern;
                if (p != null)
                    return (this == p);
                return base.Equals (obj);
            }
            
            /// <summary>
            /// Returns the generated hash code for the current rule.
            /// </summary>
            /// <returns>The calculated hash code for the current rule.</returns>
            /// <seealso cref="RecurrencePattern.Equals"/>
            public override int GetHashCode()
            {
                // Hashing the eight-field string gives equal hash codes to patterns that the
                // equality operator treats as equal, since both use every field.
                return ToString().GetHashCode();
            }
        }

        /// <summary>
        /// Turns a pattern into a concrete local date in the given year; the pattern's own Year
        /// field is not used, and Month must be 1 to 12 or the DateTime constructor throws.
        /// </summary>
        internal static DateTime GetBorderDate(RecurrencePattern pattern, int year)
		{
			DateTime date = new DateTime(year, pattern.Month, 1, pattern.Hour, pattern.Minute, pattern.Second, pattern.Millisecond);

			// Advances from the 1st to the first day whose weekday number equals
			// pattern.DayOfWeek, with 0 as Sunday as in the DayOfWeek enum; this requires a value
			// from 0 to 6, since the loop only stops on a match.
			while ((int)date.DayOfWeek != pattern.DayOfWeek)
				date = date.AddDays(1.0);

			// Steps forward one week for each WeekNumber above 1 but skips any step that would
			// leave the month, so a high WeekNumber such as 5 yields the last occurrence: for
			// Sunday in October 2024 the dates go 6, 13, 20, 27, and the step to November 3 is
			// skipped.
			for (int i = 1; i < pattern.WeekNumber; i++)
			{
				DateTime tempDate = date.AddDays(7.0);
				if (tempDate.Month == date.Month)
					date = tempDate;
			}

			return date;
		}
        
        /// <summary>
        /// Returns the cached boundaries for the year, or computes and stores them; both patterns
        /// need a valid Month here, because each goes through GetBorderDate.
        /// </summary>
        internal BoundaryData GetDaylightBoundaries(int year)
        {
            BoundaryData data = (BoundaryData)daylightBoundaries[year];
            if (data == null)
            {
                data = new BoundaryData();
                // The daylight start is written in local standard time, so adding Bias moves it to
                // UTC; with Bias -60 and a start of 31 March 2024 02:00 this gives 01:00 UTC.
                data.DaylightFromUtc = GetBorderDate(DaylightPattern, year).AddMinutes(Bias).ToOADate();
                // The standard start is written in local daylight time, so the daylight offset is
                // folded in as well; with Bias -60, BiasDaylight -60, BiasStandard 0 and a start
                // of 27 October 2024 03:00 this gives 01:00 UTC.
                data.StandardFromUtc = GetBorderDate(StandardPattern,year).AddMinutes(Bias).AddMinutes(BiasDaylight-BiasStandard).ToOADate();
                data.DaylightToUtc = GetBorderDate(DaylightPattern,year).ToOADate();
                // The local-timeline daylight start is the pattern date as written, and for the
                // standard start BiasStandard - BiasDaylight - 60 is 0 - (-60) - 60 = 0 in the
                // example above, so it also stays at 03:00; other bias values shift it by the
                // difference.
                data.StandardToUtc = GetBorderDate(StandardPattern, year).AddMinutes(BiasStandard - BiasDaylight - 60).ToOADate();
                daylightBoundaries[year] = data;
            }
            return data;
        }
        
        /// <summary>
        /// Tests whether now lies in the daylight interval between two boundaries. When the
        /// daylight start comes later in the year than the standard start, daylight is everything
        /// outside [standard, daylight), so with daylight starting in October and standard in
        /// April, a January date counts as daylight.
        /// </summary>
        static bool IsDaylightInternal(double nHoursNow, double nHoursDaylight, double nHoursStandard)
		{
			if (nHoursDaylight > nHoursStandard)
				return (!(nHoursNow >= nHoursStandard) || !(nHoursNow < nHoursDaylight));
			else
				return (nHoursNow >= nHoursDaylight && nHoursNow < nHoursStandard);
		}
        
        /// <summary>
        /// Determines if passed in time is daylight saving time in utc time
        /// </summary>
        /// <param name="dtIn">Input time in utc time</param>
        /// <returns>True if time is in daylight saving time period</returns>
        public bool IsDaylightUtc(DateTime dtIn)
		{
            // With no daylight rule the zone is always on standard time; the boundaries come from
            // dtIn's own year, so dates near the new year are judged against that year's
            // transitions.
            if (!DaylightPattern.IsEmpty())
            {
                BoundaryData b = GetDaylightBoundaries(dtIn.Year);
                return IsDaylightInternal(dtIn.ToOADate(),b.DaylightFromUtc,b.StandardFromUtc);
            }
            return false;
		}
        
        /// <summary>
        /// Determines if passed in time is daylight saving time in local time (based on this time zone)
        /// </summary>
        /// <param name="dtIn">Input time in local time</param>
        /// <returns>True if time is in daylight saving time period</returns>
        public bool IsDaylightLocal(DateTime dtIn)
		{
            if (!DaylightPattern.IsEmpty())
            {
                BoundaryData b = GetDaylightBoundaries(dtIn.Year);
                // Same test as IsDaylightUtc but against the local-timeline boundaries, so dtIn
                // must already be in this zone's local time.
                return IsDaylightInternal(dtIn.ToOADate(),b.DaylightToUtc,b.StandardToUtc);
            }
            return false;
        }
        
        /// <summary>
        /// Converts a utc time to a time in this local time zone
        /// </summary>
        /// <param name="dtIn">UTC time</param>
        /// <returns>Local time</returns>
        public DateTime ConvertFromUtc(DateTime dtIn)
		{
			// Rebuilding from components drops the input's Kind and any ticks below a millisecond,
			// so every result other than MinValue and MaxValue has Unspecified kind.
			DateTime dt = new DateTime(dtIn.Year, dtIn.Month, dtIn.Day, dtIn.Hour, dtIn.Minute, dtIn.Second, dtIn.Millisecond);

			// MinValue and MaxValue pass through unchanged, since shifting them could leave the
			// DateTime range and throw; otherwise local = UTC - (Bias + BiasDaylight or
			// BiasStandard), so in summer 12:00 UTC with Bias -60 and BiasDaylight -60 becomes
			// 14:00.
			if (dtIn == DateTime.MinValue)
				return DateTime.MinValue;
			else if (dtIn == DateTime.MaxValue)
				return DateTime.MaxValue;
			else if (IsDaylightUtc(dtIn))
				return dt.AddMinutes(-(Bias + BiasDaylight));
			else
				return dt.AddMinutes(-(Bias + BiasStandard));
		}

        /// <summary>
        /// Gets the offset from UTC in minutes (+1:00 Central European Standard Time for example would return -60)
        /// </summary>
        [XmlIgnore]
        public int CurrentMinuteOffset
        {
            get
            {
                // The negated bias sum is the number of minutes to add to UTC to get local time
                // now; Bias -60 with BiasStandard 0 gives 60 in winter.
                if (IsDaylightUtc(DateTime.UtcNow))
                    return -(Bias + BiasDaylight);
                else
                    return -(Bias + BiasStandard);
            }
        }

        /// <summary>
        /// Converts a local time zone time to utc time
        /// </summary>
        /// <param name="dtIn">Time in local time zone</param>
        /// <returns>UTC time</returns>
        public DateTime ConvertToUtc(DateTime dtIn)
		{
			// Unlike ConvertFromUtc, the input is shifted directly and keeps its Kind and
			// sub-millisecond ticks; in summer 14:00 local with Bias -60 and BiasDaylight -60
			// becomes 12:00.
			if (dtIn == DateTime.MinValue)
				return DateTime.MinValue;
			else if (dtIn == DateTime.MaxValue)
				return DateTime.MaxValue;
			else if (IsDaylightLocal(dtIn))
				return dtIn.AddMinutes((Bias + BiasDaylight));
			else
				return dtIn.AddMinutes((Bias + BiasStandard));
		}

        /// <summary>
        /// Implements IComparable::CompareTo
        /// </summary>
        /// <param name="obj">Object to compare to this one</param>
        /// <returns>0 if equal, 1 if less than this one, -1 if greater than this one</returns>
        public int CompareTo(object obj)
        {
            TimeZoneInfo tzi = obj as TimeZoneInfo;
            if (tzi != null)
            {
                float fBiasThis = 0F;
                float fBiasThat = 0F;

                // The six characters from index 4 are read as a signed hh:mm offset: '+' is
                // dropped and ':' becomes a decimal point, so +01:00 parses as 1.0 and -05:30 as
                // -5.3. The order stays correct because minutes are two digits below 60. A
                // DisplayName shorter than ten characters makes Substring throw
                // ArgumentOutOfRangeException.
                string sThisOffset = DisplayName.Substring(4, 6);
                sThisOffset = sThisOffset.Replace("+", "").Replace(":", ".");
                float.TryParse(sThisOffset, NumberStyles.Float, CultureInfo.InvariantCulture, out fBiasThis);
                string sThat = tzi.DisplayName.Substring(4, 6);
                sThat = sThat.Replace("+", "").Replace(":", ".");
                // A failed parse leaves the value at 0, so a name without an offset in that
                // position sorts as a zero offset.
                float.TryParse(sThat, NumberStyles.Float, CultureInfo.InvariantCulture, out fBiasThat);

                return fBiasThis.CompareTo(fBiasThat);
            }

            // Any object that is not a TimeZoneInfo, including null, compares as equal.
            return 0;
        }
        
        /// <summary>
        /// Determines if two items are equal
        /// </summary>
        /// <param name="obj">Object to compare to this one</param>
        /// <returns>True if equal</returns>
		public override bool Equals(object obj)
		{
            TimeZoneInfo k = obj as TimeZoneInfo;
            if (k == null)
                return false;
			// Identity rests on Index alone, so zones with different names or rules but the same
			// Index are equal, and GetHashCode returns Index to match.
			return Index == k.Index;
		}
        
        /// <summary>
        /// Gets the hashcode for this time zone
        /// </summary>
        /// <returns>Hashcode</returns>
		public override int GetHashCode()
		{
			return Index;
		}

        /// <summary>
        /// Returns a string representation of this time zone
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            return this.DisplayName;
        }

        #endregion
    }
}
