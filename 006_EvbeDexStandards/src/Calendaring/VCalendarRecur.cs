/*
 * Expands an RRULE recurrence rule, taken from the text of a VCardTextValue, into the concrete
 * DateTime occurrences inside a window. The constructor splits the rule into a Hashtable of
 * NAME=value parts, and GetByDays and GetVars turn those parts into per-unit selection arrays, use
 * flags, interval, count and end date. GetDates fills in defaults from dateStart for the units the
 * frequency leaves open. GetDatesR then walks periods from year down to second, and at each level
 * the first enabled BY* filter hands every matching unit to a recursive call with its own flag
 * switched off. AddDates moves the collected hits into the result, applying BYSETPOS, COUNT and
 * the dateStart bound, and GetDates trims the result to realStart and endDate. dateStart,
 * realStart and endDate are public fields that GetDates reads but the constructor never sets, so
 * they must be assigned before GetDates is called.
 */
using System;
using System.Collections;

namespace EvbeDex.Standards.Calendaring
{
	/// <summary>
	/// rrecur = "RRULE:" x-name | iana-token *(";" ruleparm)
	///ruleparm =
	///  (	"FREQ=" freq) |
	///  ( "UNTIL=" enddate) |
	///  ( "COUNT=" 1*DIGIT) |
	///  ( "INTERVAL=" 1*DIGIT) |
	///  ( "BYSECOND=" byseclist) |
	///  ( "BYMINUTE=" byminlist) |
	///  ( "BYHOUR=" byhrlist) |
	///  ( "BYDAY=" bywdaylist) |
	///  ( "BYMONTHDAY=" bymodaylist) |
	///  ( "BYYEARDAY=" byyrdaylist) |
	///  ( "BYWEEKNO=" bywknolist) |
	///  ( "BYMONTH=" bymolist) |
	///  ( "BYSETPOS=" bysplist) |
	///  ( "WKST=" weekday) |
	///  ( x-name "=" text)
	///freq = "SECONDLY" / "MINUTELY" / "HOURLY" / "DAILY" / "WEEKLY" / "MONTHLY" / "YEARLY"
	///enddate = date / date-time
	///byseclist = seconds / ( seconds *("," seconds) )
	///seconds = 1*2DIGIT
	///byminlist = minutes / ( minutes *("," minutes) )
	///minutes = 1*2DIGIT
	///byhrlist = hour / ( hour *("," hour) )
	///hour = 1*2DIGIT
	///bywdaylist = weekdaynum / ( weekdaynum *("," weekdaynum) )
	///weekdaynum = [[plus / minus] ordwk] weekday
	///plus = "+"
	///minus = "-"
	///ordwk = 1*2DIGIT
	///weekday = "SU" / "MO" / "TU" / "WE" / "TH" / "FR" / "SA"
	///bymodaylist = monthdaynum / ( monthdaynum *("," monthdaynum) )
	///monthdaynum = [plus / minus] ordmoday
	///ordmoday = 1*2DIGIT
	///byyrdaylist = yeardaynum / ( yeardaynum *("," yeardaynum) )
	///yeardaynum = [plus / minus] ordyrday
	///ordyrday = 1*3DIGIT
	///bywknolist = weeknum / ( weeknum *("," weeknum) )
	///weeknum = [plus / minus] ordwk
	///bymolist = monthnum / ( monthnum *("," monthnum) )
	///monthnum = 1*2DIGIT
	///bysplist = setposday / ( setposday *("," setposday) )
	///setposday = yeardaynum
	///</summary>
	
	[Serializable()]
	public class VCalendarRecur
	{
		
        #region Constructors / Destructors
        /// <summary>
		/// Constructor for VCalendarRecur based on a vCardTextValue
		/// </summary>
		/// <param name="rule"></param>
		public VCalendarRecur(EvbeDex.Standards.Contacts.VCardTextValue rule)
		{
			// A null rule leaves recurring false and data empty, so GetDates takes its single-date
			// path.
			if(rule == null)
				return;
			this.recurring = true;
			// Parts are split on semicolons; a part with no '=' is stored with the value "true",
			// so a bare name still appears as a key.
			string[] rules = rule.Text.Split(';');

			string attr,data;
			int attrIndex;
			for(int i = 0; i < rules.Length; i++)
			{
				// Only the first '=' separates name from value, so a value that itself contains
				// '=' stays whole.
				attrIndex = rules[i].IndexOf("=");
				if(attrIndex == -1)
				{
					attr = rules[i];
					data = "true";
				}
				else
				{
					attr = rules[i].Substring(0,attrIndex);
					data = rules[i].Substring(attrIndex + 1);
				}
				// Hashtable string keys are case-sensitive, and a repeated name overwrites the
				// earlier value, so the last occurrence in the rule wins.
				this.data[attr] = data;
			}
			
			// Both parsers only read data and write fields. GetDates calls them again, so an
			// endDate assigned after construction is still clamped to UNTIL.
			GetByDays();
			GetVars();

			// GetDates reads FREQ from data rather than from this field; a rule without FREQ
			// leaves freq null here and makes GetDates return at most dateStart.
			string _freq = (string)this.data["FREQ"];
			if(_freq == null)
				this.freq = null;
			else
				this.freq = _freq;			
		}		
		#endregion
		
        #region Public Properties

        /// <summary>
        /// True if the event is recurring
        /// </summary>
        public bool recurring = false;

      
        /// <summary>
        /// The frequency - YEARLY,MONTHLY,WEEKLY,DAILY,ETC
        /// </summary>
        public string freq = "";

        /// <summary>
        /// Hashtable of the data from the RRULE
        /// </summary>
        public Hashtable data = new Hashtable();

        /// <summary>
        /// The start date of the event
        /// </summary>
        public DateTime dateStart;
        /// <summary>
        /// Lower edge of the wanted window, kept apart from dateStart, which anchors the rule.
        /// GetDates drops results before it and, when there is no COUNT, skips ahead to the period
        /// that holds it.
        /// </summary>
        public DateTime realStart;
		
        /// <summary>
        /// Indexed by month number 1 to 12; index 0 stays unused.
        /// </summary>
        public bool[] byMonth = new bool[13];
        /// <summary>
		/// True if BYMONTH is being used
		/// </summary>
        public bool usebyMonth = false;

        /// <summary>
		/// True if only a single month is used
		/// </summary>
        public bool useSimpleMonths = false;

        /// <summary>
        /// Indexed by the DayOfWeek value, Sunday 0 to Saturday 6. Ordinal BYDAY entries such as
        /// 2MO also mark their weekday here.
        /// </summary>
        public bool[] byDay = new bool[7];
        /// <summary>
		/// True if BYDAY is being used
		/// </summary>
        public bool usebyDay = false;

        /// <summary>
		/// True if only a single day is used
		/// </summary>
        public bool useSimpleDays = false;
        /// <summary>
        /// Bit flags by [weekday, ordinal]. Bit 1 selects the n-th such weekday counted from the
        /// start of the period, and bit 2 selects the n-th counted from its end. GetByDays caps
        /// ordinals at 53.
        /// </summary>
        public int[,] byDayMonthly = new int[7,55];
        /// <summary>
		/// True if BYDAY for a monthly recurring event
		/// </summary>
        public bool usebyDayMonthly = false;

        public bool useSimpleDayMonthly = false;

        /// <summary>
        /// Bit flags by day of month 1 to 31. Bit 1 counts from the 1st and bit 2 from the month's
        /// last day, so -1 is stored as bit 2 at index 1.
        /// </summary>
        public int[] byMonthDay = new int[32];
        /// <summary>
		/// True if BYMONTHDAY is being used
		/// </summary>
        public bool usebyMonthDay = false;

        /// <summary>
		/// True if only a single month day is used
		/// </summary>
        public bool useSimpleMonthDay = false;

        /// <summary>
        /// Per-weekday occurrence counts written by GetNumberOfWeeks, which replaces the array on
        /// every call.
        /// </summary>
        public int[] numDays = new int[7];
		
        /// <summary>
        /// Bit flags by day of year 1 to 366, with the same forward and backward bits as
        /// byMonthDay.
        /// </summary>
        public int[] byYearDay = new int[367];
        /// <summary>
		/// True if BYYEARDAY is being used
		/// </summary>
        public bool usebyYearDay = false;
        public bool useSimpleYearDay = false;

        /// <summary>
        /// Bit flags by week number, forward and backward as in byMonthDay.
        /// </summary>
        public int[] byWeekNo = new int[55];
        /// <summary>
		/// True if BYWEEKNO is being used
		/// </summary>
        public bool usebyWeekNo = false;
        public bool useSimpleWeekNo = false;

        /// <summary>
        /// Indexed by hour 0 to 23.
        /// </summary>
        public bool[] byHour = new bool[25];
        /// <summary>
		/// True if BYHOUR is being used
		/// </summary>
        public bool usebyHour = false;
        /// <summary>
        /// Set by GetByDays when BYHOUR lists a single value, and by GetDates along with the
        /// start-hour default. After a matching hour, GetDatesR then steps a full 24 hours instead
        /// of scanning for the next enabled hour; useSimpleMinutes and useSimpleSeconds work the
        /// same way with 60.
        /// </summary>
        public bool useSimpleHours = false;

        public bool[] byMinute = new bool[60];
        /// <summary>
		/// True if BYMINUTE is being used
		/// </summary>
        public bool usebyMinute = false;
        public bool useSimpleMinutes = false;

        public bool[] bySecond = new bool[60];
        /// <summary>
		/// True if BYSECOND is being used
		/// </summary>
        public bool usebySecond = false;
        public bool useSimpleSeconds = false;

        /// <summary>
		/// True if BYSETPOS is being used
		/// </summary>
        public bool usebySetPos = false;
        /// <summary>
        /// Positions from BYSETPOS: 1-based from the start of a period's hits, or negative to count
        /// from the end. It stays null when the rule has no BYSETPOS, and GetDates uses that null
        /// to decide whether to widen the walk.
        /// </summary>
        public int[] bySetPos;

        /// <summary>
		/// The interval of the event
		/// </summary>
        public int interval = 1;

        /// <summary>
		/// The count of the event
		/// </summary>
        public int count = 0;

        /// <summary>
        /// Stays -1 until the outermost GetDatesR filter branch claims it with its branch number, 1
        /// for BYMONTH through 9 for BYSECOND. AddDates applies BYSETPOS only at that branch.
        /// </summary>
        public int setPosDepth = -1;
		
        /// <summary>
		/// The real depth of the FREQ variable
		/// </summary>
        public int realDepth = 0;

        /// <summary>
		/// The real interval of the FREQ variable
		/// </summary>
        public int realInterval;

        /// <summary>
		/// True if the UNTIL variable is used
		/// </summary>
        public bool useuntil = false;

        /// <summary>
		/// The ending date of the event
		/// </summary>
        public DateTime endDate;
        public DateTime currentDate;

        /// <summary>
		/// The start day of the week
		/// </summary>
        public DayOfWeek wkStart;

        /// <summary>
		/// The resulting dates of the recurrence
		/// </summary>
        public ArrayList temp;

        #endregion
		
		/// <summary>
		/// Returns the dates in an ArrayList for the recurring event
		/// </summary>
		/// <returns>Array of the dates</returns>
		#region GetDates
        public DateTime[] GetDates()
        {
            // Non-positive intervals are raised to 1 before anything steps by them.
            if (this.interval < 1)
                this.interval = 1;
            // temp is a field because GetDatesR and AddDates compare their target list with it and
            // read its Count to enforce COUNT, so it must be replaced before each expansion.
            this.temp = new ArrayList();
            string _freq = (string)this.data["FREQ"];
            DateTime d;
            // Without recurrence or a FREQ part, only dateStart is a candidate. It is kept only
            // when it is strictly after realStart and strictly before endDate, so with endDate
            // left at zero ticks nothing is returned.
            if (!recurring || _freq == null)
            {
                if (this.dateStart > this.realStart && this.dateStart < this.endDate)
                    temp.Add(this.dateStart);
                return (DateTime[])temp.ToArray(typeof(DateTime));
            }
            // Parsing again here picks up field values assigned since construction. Flags and
            // array entries set earlier stay set, because the parsers never clear them.
            GetByDays();
            GetVars();
            int _depth = -1;
            // The cases fall through with goto, so each frequency also applies the defaults of
            // every finer one. _depth is fixed by the first case entered: 0 year, 1 month, 2 week,
            // 3 day, 6 hour, 7 minute, 8 second. For example, plain FREQ=WEEKLY from a Tuesday at
            // 09:30:15 enables Tuesday, hour 9, minute 30 and second 15 at depth 2.
            switch (_freq)
            {
                case "YEARLY": // iterate by year
                    // Without any day selector, a yearly rule repeats on dateStart's day of month.
                    // Without a month, week-number or year-day selector it also stays in
                    // dateStart's month, so plain FREQ=YEARLY yields the anniversary.
                    if(!(this.usebyDay || this.usebyMonthDay || this.usebyDayMonthly || this.usebyYearDay))
                    {
                        this.usebyMonthDay = true;
                        this.byMonthDay[this.dateStart.Day] = 1;
                    }
                    if(!(this.usebyMonth || this.usebyDayMonthly || this.usebyWeekNo || this.usebyYearDay))
                    {
                        this.usebyMonth = true;
                        this.byMonth[this.dateStart.Month] = true;
                        this.useSimpleMonths = true;
                    }
                    if(_depth == -1)
                        _depth = 0;
                    goto case "MONTHLY";
                case "MONTHLY":
                    // A monthly rule with no day selector keeps dateStart's day of month. When
                    // control falls through from YEARLY, a day flag is already true, so this
                    // default and the weekly one below do nothing.
                    if(!(this.usebyDay || this.usebyMonthDay || this.usebyDayMonthly || this.usebyYearDay))
                    {
                        this.usebyMonthDay = true;
                        this.byMonthDay[this.dateStart.Day] = 1;
                    }
                    if(_depth == -1)
                        _depth = 1;
                    goto case "WEEKLY";
                case "WEEKLY":
                    // A weekly rule with no day selector repeats on dateStart's weekday.
                    if(!(this.usebyDay || this.usebyMonthDay || this.usebyDayMonthly || this.usebyYearDay))
                    {
                        this.usebyDay = true;
                        this.byDay[(int)this.dateStart.DayOfWeek] = true;
                        this.useSimpleDays = true;
                    }
                    if(_depth == -1)
                        _depth = 2;
                    goto case "DAILY";
                case "DAILY":
                    if(_depth == -1)
                        _depth = 3;
                    if(!this.usebyHour)
                    {	//if hour not used, it is defaulted to the start time
                        this.usebyHour = true;
                        this.byHour[this.dateStart.Hour] = true;
                        this.useSimpleHours = true;
                    }
                    goto case "HOURLY";
                case "HOURLY":
                    if(_depth == -1)
                        _depth = 6;
                    if(!this.usebyMinute)
                    {	//if minute not used, it is defaulted to the start minute
                        this.usebyMinute = true;
                        this.byMinute[this.dateStart.Minute] = true;
                        this.useSimpleMinutes = true;
                    }
                    goto case "MINUTELY";
                case "MINUTELY":
                    if(_depth == -1)
                        _depth = 7;
                    if(!this.usebySecond)
                    {	//if second not used, it is defaulted to the start second
                        this.usebySecond = true;
                        this.bySecond[this.dateStart.Second] = true;
                        this.useSimpleSeconds = true;
                    }
                    goto case "SECONDLY";
                case "SECONDLY":
                    if(_depth == -1)
                        _depth = 8;
                    // SECONDLY sets no defaults, so with no BY parts every flag is false and
                    // GetDatesR goes straight to its last branch, adding one instant per interval.
                    break;
                default:
                    // An unrecognised FREQ value yields an empty array.
                    return (DateTime[])temp.ToArray(typeof(DateTime));
            }
            // The frequency's level and step are kept in fields for addLesserOf, addGreaterOf and
            // the last branch of GetDatesR, because recursive calls pass their own depth and an
            // interval of 1.
            this.realDepth = _depth;
            this.realInterval = this.interval;
            // Store the oringal count & enddate, as they are used as counters within GetDatesR
            int oldCount = this.count;
            DateTime oldEnd = this.endDate;
            // With no end, the expansion stops ten years after dateStart. GetDatesR stops strictly
            // before end, so widening a given end by a day and trimming to oldEnd below keeps an
            // occurrence that falls exactly on endDate.
            if (this.endDate.Ticks == 0)
                this.endDate = this.dateStart.AddYears(10);
            else
                this.endDate = this.endDate.AddDays(1);
            DateTime crStart = this.dateStart;
            // Without COUNT, whole intervals that end before the period holding realStart are
            // skipped, and every step stays a multiple of interval from dateStart. For example,
            // monthly every 3 months from January with realStart in August stops at July, because
            // October passes August's start. With COUNT the walk must begin at dateStart, because
            // hits before realStart still fill temp toward the limit.
            if (this.count == 0)
            {
                DateTime periodStart,periodEnd;
                GetPeriod(this.realStart,_depth,out periodStart,out periodEnd);
                while (crStart < periodStart)
                {
                    d = this.AddInterval(crStart, this.interval, _depth);
                    if (d > periodStart)
                        break;
                    crStart = d;
                }
            }
            // With BYSETPOS the walk starts two periods earlier and ends two periods later, so the
            // periods at both edges are whole when positions are counted in them; the extra hits
            // are trimmed below.
            if (this.bySetPos != null)
            {
                GetDatesR(ref this.temp, this.AddInterval(crStart,-2,_depth), this.AddInterval(this.endDate,2,_depth), this.interval ,_depth);
            }
            else
            {
                GetDatesR(ref this.temp, crStart, this.endDate, this.interval ,_depth);
            }
            // Clear out any dates prior to the actual start date which may have been added due to BY* conditions,
            // and any past the end, which was widened by a day above
            for (int i = this.temp.Count - 1; i >= 0; i--)
            {
                // An oldEnd of zero ticks means no end was given, so only the realStart bound
                // applies.
                if ((DateTime)this.temp[i] >= this.realStart && (oldEnd.Ticks == 0 || (DateTime)this.temp[i] <= oldEnd))
                    continue;
                this.temp.RemoveAt(i);
            }
            // Set them back to their original vaules
            this.count = oldCount;
            // Restoring endDate keeps a later call from widening it by another day on top of this
            // one.
            this.endDate = oldEnd;
            return (DateTime[])temp.ToArray(typeof(DateTime));
        }
		#endregion
		
		/// <summary>
		/// Gets the number of days for this week
		/// </summary>
		/// <param name="start">The start date of the 7 day range</param>
		/// <param name="end">The end date of the 7 day range</param>
		/// <returns></returns>
		#region GetNumberOfWeeks
        private int[] GetNumberOfWeeks(DateTime start, DateTime end)
        {
            // Counts, for each weekday index, how often that weekday occurs from start to end
            // inclusive; start is always counted once, even when it is after end. A new array is
            // allocated on every call, so the two tables GetDatesR keeps from it never share
            // storage. For example, a Monday through the following Monday gives 2 for Monday and 1
            // for every other day.
            this.numDays = new int[7];
            do
            {
				this.numDays[(int)start.DayOfWeek]++;
				start = start.AddDays(1);				
			}while(start <= end);
			return numDays;
		}
		#endregion
		
		#region AddIntervalLimit
		/// <summary>
		/// Computes the end of the one-unit sub-window that GetDatesR hands to a recursive call,
		/// using plain AddInterval.
		/// </summary>
		private DateTime AddIntervalLimit(DateTime start, int interval, int depth)
		{
			return this.AddInterval(start, interval, depth);
		}
		#endregion
		
        #region Addinterval
        /// <summary>
        /// Moves start by interval units of the given depth and snaps the result to the start of
        /// that unit. Years and months go to their first day, weeks to a wkStart day, day depths
        /// drop the time of day, and hours and minutes zero the smaller fields. Snapping to day 1
        /// before AddMonths avoids month-end clamping, so one month from the 31st is the 1st of the
        /// next month. Depths outside 0 to 8 return start unchanged.
        /// </summary>
        private DateTime AddInterval(DateTime start, int interval, int depth)
        {
            switch (depth)
            {
				case 0://Year
					start = start.AddDays(1 - start.DayOfYear).AddYears(interval).Date;
					break;
			    case 1: // Months
                    start = start.AddDays(1 - start.Day).AddMonths(interval).Date;
                    break;
                case 2: // weeks
                    // Make sure we start at the beginning of the real week
                    DateTime cr = start;
                    // Backing up to wkStart first means a week step from midweek lands on a week
                    // boundary; with WKST=MO, a Thursday plus one week becomes the following
                    // Monday.
                    while (cr.DayOfWeek != this.wkStart)
                        cr = cr.AddDays(-1);
                    start = cr.AddDays(7 * interval).Date;
                    break;
                case 3: // days
                    start = start.AddDays(interval).Date;
                    break;
                // Depths 3 to 5 behave alike here and in GetPeriod; they are the day-level depths
                // that the BYYEARDAY, BYMONTHDAY and BYDAY branches of GetDatesR recurse with.
                case 4: // days
                    start = start.AddDays(interval).Date;
                    break;
                case 5: // days
                    start = start.AddDays(interval).Date;
                    break;
                case 6: // hours
                    // The minutes and seconds subtracted are start's own, so the result is on the
                    // hour.
                    start = start.AddHours(interval).AddMinutes(-(double)start.Minute).AddSeconds(-(double)start.Second);
                    break;
                case 7: // minutes
                    start = start.AddMinutes(interval).AddSeconds(-(double)start.Second);
                    break;
                case 8: // second
                    start = start.AddSeconds(interval);
                    break;
            }
            return start;
        }
        #endregion

        #region GetPeriod
        /// <summary>
        /// Returns the unit of the given depth that contains start. periodStart is start floored to
        /// that unit, and periodEnd is the start of the next unit from AddInterval; at depth 8
        /// periodStart is start itself. For example, at depth 1 a time on the 17th gives midnight
        /// on the 1st of that month and the 1st of the next month.
        /// </summary>
        private void GetPeriod(DateTime start, int depth, out DateTime periodStart, out DateTime periodEnd)
        {
            periodStart = start;
            periodEnd = this.AddInterval(start, 1, depth);
            if(depth == 0) // yearly
				periodStart = start.AddDays(1 - start.DayOfYear).Date;
            else if (depth == 1) // monthly
                periodStart = start.AddDays(1 - start.Day).Date;
            else if (depth == 2) // weekly
            {
                periodStart = start;
                // Make sure we start at the beginning of the real week
                while (periodStart.DayOfWeek != this.wkStart)
                    periodStart = periodStart.AddDays(-1);
                periodStart = periodStart.Date;
            }
            else if (depth == 3) // daily
				periodStart = start.Date;
            else if (depth == 4) // daily
                periodStart = start.Date;
            else if (depth == 5) // daily
                periodStart = start.Date;
            else if (depth == 6) // hourly
                periodStart = start.AddMinutes(-(double)start.Minute).AddSeconds(-(double)start.Second);
            else if (depth == 7) // Minute
                periodStart = start.AddSeconds(-(double)start.Second);
        }
        #endregion
		
        #region addLesserOf
        /// <summary>
        /// Limits a scan step made at a level coarser than the frequency: there, the next candidate
        /// can't be later than one frequency step, realInterval units of realDepth, after start. At
        /// the frequency's level or finer, the proposed date is returned as is.
        /// </summary>
        private DateTime addLesserOf(DateTime start, DateTime fakeInterval, int depth)
        {
            if (depth >= this.realDepth)
                return fakeInterval;
            // Below the real depth, the step is the lesser of that and the real interval
            DateTime high = this.AddInterval(start, this.realInterval, this.realDepth); 
            return high < fakeInterval ? high : fakeInterval;
        }
        #endregion

        #region addGreaterOf
        /// <summary>
        /// Picks the next period start once a period is done. At or above the frequency's level it
        /// takes the later of the scan position and the period start plus interval, so a scan that
        /// has already run past the next period is not rewound. For example, FREQ=DAILY;BYHOUR=9
        /// steps from 09:00 by 24 hours to 09:00 the next day, which is after that day's midnight,
        /// so the new period starts there. With INTERVAL=2, midnight two days on is later and wins.
        /// </summary>
        private DateTime addGreaterOf(DateTime start, DateTime start2, int depth)
        {
            if (depth <= this.realDepth && start > start2)
                return start;
            else
                return start2;
        }
        #endregion

		/// <summary>
		/// Gets the list of Dates based on the RRULE information.  Recurses on each increment of depth
		/// Results are added to are passed in ArrayList
		/// </summary>
		/// <param name="al">The ArrayList to add the results into</param>
		/// <param name="start">The starting date</param>
		/// <param name="end">The ending date for the recurrance</param>
		/// <param name="interval">The interval to step forward</param>
		/// <param name="depth">The depth of the recurrance  0-Yearly, 1-Monthly, 2-Weekly, 3 to 5-Daily, 6-Hourly, 7-Minutely, 8-Secondly</param>
		#region GetDatesR
        private void GetDatesR(ref ArrayList al, DateTime start, DateTime end, int interval, int depth)
        {
            // start is floored to its period. The first enabled filter then scans the window, in
            // the order BYMONTH, ordinal BYDAY, BYWEEKNO, BYYEARDAY, BYMONTHDAY, BYDAY, BYHOUR,
            // BYMINUTE, BYSECOND. For each matching unit it turns its own flag off, recurses on
            // that single unit at a finer depth so the remaining filters run inside it, and turns
            // the flag back on. The hits gather in tempAL and are flushed to al through AddDates
            // at each period boundary.
            DateTime periodStart, periodEnd;
            GetPeriod(start, depth, out periodStart, out periodEnd);
            start = periodStart;
            if (this.usebyMonth) // By month
            {
                // The outermost branch entered claims setPosDepth, so BYSETPOS chooses among the
                // hits that filter collects in each period.
                if (this.setPosDepth == -1)
                    this.setPosDepth = 1;
                ArrayList tempAL = new ArrayList();
                bool simpleMonths = false;
                // The loop tests temp, the final list, rather than al or tempAL, so reaching COUNT
                // stops every nested level at once.
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    if (this.byMonth[start.Month])
                    {
                        this.usebyMonth = false;
                        // With usebyMonth off, the inner call skips this branch; restoring the
                        // flag afterwards keeps the filter active for later months.
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start, 1, 1), 1, 1);
                        this.usebyMonth = true;
                        simpleMonths = this.useSimpleMonths;
                    }
                    int monthInterval = 1;
                    // After a match with a single listed month, the next match is a year away.
                    // Otherwise the loop counts forward to the next enabled month, wrapping
                    // December to January: BYMONTH=3,9 from March checks April to August, giving 6
                    // and landing on September. usebyMonth is only set when at least one month is
                    // marked.
                    if (simpleMonths)
                        monthInterval = 12;
                    else 
                    {
                        for (int month = (start.Month % 12 + 1); !this.byMonth[month]; month = (month % 12 + 1))
                        {
                            monthInterval++;
                        }
                    }
                    start = this.addLesserOf(start, start.AddDays(1 - start.Day).AddMonths(monthInterval), depth);
                    // Once the scan leaves the period, the period's hits are flushed and
                    // addGreaterOf chooses the next period. simpleMonths is reset here because it
                    // carries over between months within a period.
                    if (start >= periodEnd)
                    {
                        simpleMonths = false;
                        this.AddDates(ref al, ref tempAL, 1);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart, interval, depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                // Final flush for a window that ended partway through a period or stopped at
                // COUNT.
                this.AddDates(ref al, ref tempAL,1);
            }
            else if (this.usebyDayMonthly) // By Day Monthly
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 2;
                ArrayList tempAL = new ArrayList();
                // numDaysStart counts how often each weekday has occurred from the period start up
                // to the current day, and numDaysEnd counts how often it occurs in the whole
                // period. A day is therefore the n-th of its weekday counting forward and the
                // (total - n + 1)-th counting back.
                int[] numDaysStart = this.GetNumberOfWeeks(periodStart, start);
                int[] numDaysEnd = this.GetNumberOfWeeks(periodStart, periodEnd.AddDays(-1));
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    // In a month with five Fridays, the last Friday has forward count 5 and
                    // backward count 5 - (5 - 1) = 1, so either 5FR (bit 1 at index 5) or -1FR
                    // (bit 2 at index 1) selects it.
                    if (((this.byDayMonthly[(int)start.DayOfWeek, numDaysStart[(int)start.DayOfWeek]] & 1) == 1) || // this occurence from the first week works for the current day
                        ((this.byDayMonthly[(int)start.DayOfWeek, numDaysEnd[(int)start.DayOfWeek] - (numDaysStart[(int)start.DayOfWeek] - 1)] & 2) == 2)) // this occurence from the first week works for the current day counting backwards
                    {
                        this.usebyDayMonthly = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start, 1, 5), 1, 5);
                        this.usebyDayMonthly = true;
                    }
                    int dayInterval = 1;
                    // The search for the next selected day raises the weekday counts as it goes.
                    // It stops on a match or when a weekday's count passes its total, which first
                    // happens on the day after the period.
                    numDaysStart[(int)start.AddDays(1).DayOfWeek]++;
                    DateTime crT = start.AddDays(1);
                    while (numDaysStart[(int)crT.DayOfWeek] <= numDaysEnd[(int)crT.DayOfWeek] && 
                            ((this.byDayMonthly[(int)crT.DayOfWeek, numDaysStart[(int)crT.DayOfWeek]] & 1) != 1) &&
                            ((this.byDayMonthly[(int)crT.DayOfWeek, numDaysEnd[(int)crT.DayOfWeek] - (numDaysStart[(int)crT.DayOfWeek] - 1)] & 2) != 2))
                    {
                        crT = crT.AddDays(1);
                        dayInterval++;
                        numDaysStart[(int)crT.DayOfWeek]++;
                    }
                    start = this.addLesserOf(start, start.AddDays(dayInterval), depth);
                    // The counts are rebuilt from periodStart because addLesserOf may have
                    // shortened the step, which would leave the raised counts ahead of start.
                    numDaysStart = this.GetNumberOfWeeks(periodStart, start);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al, ref tempAL,2);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart,interval,depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                        // Both tables are rebuilt for the new period, whose weekday totals can
                        // differ.
                        numDaysStart = this.GetNumberOfWeeks(periodStart, start);
                        numDaysEnd = this.GetNumberOfWeeks(periodStart, periodEnd.AddDays(-1));
                    }
                }
                this.AddDates(ref al, ref tempAL,2);
            }
            else if (this.usebyWeekNo) // By Week Number
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 3;
                ArrayList tempAL = new ArrayList();
                int weekOffset = 0; // store the offset for the first day of the year, so the signed offsets work
                // weekOffset first counts the days from periodStart to the first wkStart day, then
                // turns that count into a shift of the day of year. For example, a year starting
                // on Thursday with WKST=MO has 4 lead days, so weekOffset is 3, and the first
                // Monday, day 5, is in week (3 + 5) / 7 + 1 = 2.
                DateTime crT = periodStart;
                while (crT.DayOfWeek != this.wkStart)
                {
                    crT = crT.AddDays(1);
                    weekOffset++;
                }
                if (weekOffset >= 4)  // number of days for the first week.  Anything >=4 is a week 1
                    weekOffset = 7 - weekOffset ;
                else
                    weekOffset = -weekOffset;
                // maxWeeksInYear is the count that backward lookups measure from, so -1 (bit 2 at
                // index 1) matches the week numbered maxWeeksInYear.
                int maxDaysInYear =  periodStart.AddYears(1).AddDays(-1).DayOfYear;
                int maxWeeksInYear = (maxDaysInYear + weekOffset) / 7 + 1;
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {                                    
                    int startWeek = (weekOffset + start.DayOfYear) / 7 + 1;
                    if (((this.byWeekNo[startWeek] & 1) == 1) || // this occurence from the first week works for the current day
                        ((this.byWeekNo[maxWeeksInYear - (startWeek - 1) ] & 2) == 2)) // this occurence from the first week works for the current day counting backwards
                    {
                        this.usebyWeekNo = false;
                        // A selected week is expanded as one whole week at depth 2.
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start, 1, 2), 1, 2);
                        this.usebyWeekNo = true;
                    }
                    int dayInterval = 0;
                    // AddInterval snaps to the next wkStart, so after the first, possibly partial,
                    // week every start falls on a week boundary.
                    start = this.AddInterval(start, 1 ,2);
                    startWeek = startWeek % maxWeeksInYear + 1;
					// A week number this year doesn't have (53 in a year of 52) is looked for one round at most.
					while(((this.byWeekNo[startWeek] & 1) != 1) && 
						 ((this.byWeekNo[maxWeeksInYear - (startWeek - 1)] & 2) != 2) && dayInterval <= maxWeeksInYear * 7)
					{
                        dayInterval += 7;
						startWeek = startWeek % maxWeeksInYear + 1;
					}
                    start = this.addLesserOf(start, start.AddDays(dayInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al, ref tempAL, 3);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart, interval, depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                this.AddDates(ref al, ref tempAL, 3);
            }
            else if (this.usebyYearDay) // By Year Day
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 4;
                ArrayList tempAL = new ArrayList();
                // maxDaysInYear is 365 or 366 for start's year. A backward entry maps to the
                // year's last days; day 365 of a 365-day year gives index 365 - 364 = 1, which -1
                // sets.
                int maxDaysInYear = start.AddDays(1 - start.DayOfYear).AddYears(1).AddDays(-1).DayOfYear;
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    if (((this.byYearDay[start.DayOfYear] & 1) == 1) || // this occurence works for the current day
                        ((this.byYearDay[maxDaysInYear - (start.DayOfYear - 1) ] & 2) == 2)) // this occurence works for the current day counting backwards
                    {
                        this.usebyYearDay = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start,1,3), 1 , 3);
                        this.usebyYearDay = true;
                    }
                    int dayInterval = 1;
                    // yearDay wraps from the last day back to 1, so the search carries on into the
                    // next year's numbering.
                    int yearDay = start.DayOfYear % maxDaysInYear + 1;
					// A day this year doesn't have (366 in a year of 365) is looked for one round at most.
					while(((this.byYearDay[yearDay] & 1) != 1) && 
						((this.byYearDay[maxDaysInYear - (yearDay - 1)] & 2) != 2) && dayInterval <= maxDaysInYear)
					{
                        dayInterval++;
						yearDay = yearDay % (maxDaysInYear) + 1;
					}
                    start = this.addLesserOf(start, start.AddDays(dayInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al, ref tempAL, 4);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart, interval, depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                        // A new period may fall in a year of different length, so the backward
                        // lookups use a recomputed length.
                        maxDaysInYear = start.AddDays(1 - start.DayOfYear).AddYears(1).AddDays(-1).DayOfYear;
                    }
                }
                this.AddDates(ref al, ref tempAL, 4);
            }
            else if (this.usebyMonthDay)
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 5;
                ArrayList tempAL = new ArrayList();
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
					// maxDays is the length of start's month, taken as the day before the 1st of
					// the next month; in a 30-day month BYMONTHDAY=-1 matches day 30 through index
					// 30 - 29 = 1.
					int maxDays = start.AddDays(1-start.Day).AddMonths(1).AddDays(-1).Day;
                    if (((this.byMonthDay[start.Day] & 1) == 1) || ((this.byMonthDay[maxDays - (start.Day - 1)] & 2) == 2))
                    {
                        this.usebyMonthDay = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start, 1, 4), 1, 4);
                        this.usebyMonthDay = true;
                    }
                    int dayInterval = 1;
                    int day = start.Day % (maxDays) + 1;
					// The search stops when it wraps to day 1, so it never runs past the month's
					// end; the next month's 1st is then tested at the top of the loop.
					while(day != 1 && ((this.byMonthDay[day] & 1) != 1) && ((this.byMonthDay[maxDays - (day - 1)] & 2) != 2))
					{
                        dayInterval++;
						day = day % maxDays + 1;
					}
                    start = this.addLesserOf(start, start.AddDays(dayInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al, ref tempAL, 5);
                        tempAL.Clear();
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart, interval, depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                this.AddDates(ref al, ref tempAL, 5);
            }
            else if (this.usebyDay)
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 6;
                ArrayList tempAL = new ArrayList();
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    // simpleDays is reset on every pass, so the 7-day jump follows only a day that
                    // matched.
                    bool simpleDays = false;
                    if (this.byDay[(int)start.DayOfWeek]) // this day works
                    {
                        this.usebyDay = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start,1,5), 1, 5);
                        this.usebyDay = true;
                        simpleDays = this.useSimpleDays;
                    }
                    int dayInterval = 1;
                    if (simpleDays)
                        dayInterval = 7;
                    else
                    {
						DateTime crT = start.AddDays(1);
						// Scans forward to the next enabled weekday; this needs at least one entry
						// of byDay to be true.
						while (!this.byDay[(int)crT.DayOfWeek])
                        {
							crT = crT.AddDays(1);
                            dayInterval++;
						}
                    }
                    start = this.addLesserOf(start, start.AddDays(dayInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al,ref tempAL, 6);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart, interval, depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                this.AddDates(ref al,ref tempAL, 6);
            }
            else if (this.usebyHour)
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 7;
                ArrayList tempAL = new ArrayList();
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    bool simpleHours = false;
                    if (this.byHour[start.Hour]) // this hour works
                    {
                        this.usebyHour = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start,1,6), 1, 6);
                        this.usebyHour = true;
                        simpleHours = this.useSimpleHours;
                    }
                    int hourInterval = 1;
                    if (simpleHours)
                        hourInterval = 24;
                    else
                    {
						// Hours wrap at 24: from 22 with only hour 9 enabled, the step is 11
						// hours.
						int crH = (start.Hour + 1) % 24;
						while (!this.byHour[crH])
                        {
							crH = (crH + 1) % 24;
                            hourInterval++;
						}
                    }
                    start = this.addLesserOf(start, start.AddHours(hourInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al,ref tempAL, 7);
                        periodStart = this.addGreaterOf(start,this.AddInterval(periodStart,interval,depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                this.AddDates(ref al, ref tempAL, 7);
            }
            else if (this.usebyMinute)
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 8;
                ArrayList tempAL = new ArrayList();
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    bool simpleMinutes = false;
                    if (this.byMinute[start.Minute]) // this minute works
                    {
                        this.usebyMinute = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start,1,7), 1, 7);
                        this.usebyMinute = true;
                        simpleMinutes = this.useSimpleMinutes;
                    }
                    int minuteInterval = 1;
                    if (simpleMinutes)
                        minuteInterval = 60;
                    else
                    {
						// Minutes wrap at 60: BYMINUTE=0,30 from minute 30 scans 31 to 59 and
						// wraps to 0, a step of 30 minutes.
						int crD = (start.Minute + 1) % 60;
						while (!this.byMinute[crD])
                        {
							crD = (crD + 1) % 60;
                            minuteInterval++;
						}
                    }
                    start = this.addLesserOf(start, start.AddMinutes(minuteInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al,ref tempAL, 8);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart,interval,depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                this.AddDates(ref al, ref tempAL,8);
            }
            else if (this.usebySecond)
            {
                if (this.setPosDepth == -1)
                    this.setPosDepth = 9;
                ArrayList tempAL = new ArrayList();
                while (start < end && (this.count == 0 || temp.Count < this.count))
                {
                    bool simpleSeconds = false;
                    if (this.bySecond[start.Second]) // this second works
                    {
                        this.usebySecond = false;
                        this.GetDatesR(ref tempAL, start, this.AddIntervalLimit(start, 1, 8), 1, 8);
                        this.usebySecond = true;
                        simpleSeconds = this.useSimpleSeconds;
                    }
                    int secondInterval = 1;
                    if (simpleSeconds)
                        secondInterval = 60;
                    else
                    {
						// Seconds wrap at 60 in the same way as minutes.
						int crE = (start.Second + 1) % 60;
						while (!this.bySecond[crE])
                        {
							crE = (crE + 1) % 60;
                            secondInterval++;
						}
                    }
                    start = this.addLesserOf(start, start.AddSeconds(secondInterval), depth);
                    if (start >= periodEnd)
                    {
                        this.AddDates(ref al,ref tempAL, 9);
                        periodStart = this.addGreaterOf(start, this.AddInterval(periodStart,interval,depth), depth);
                        periodEnd = this.AddInterval(periodStart, 1, depth);
                        start = periodStart;
                    }
                }
                this.AddDates(ref al, ref tempAL,9);
            }
            else // No more possible BY conditions - so just add the next interval
			{
				// With no filter left, start and every frequency step after it within the window
				// are added. In the one-second window from the BYSECOND branch that is a single
				// instant; at top level, FREQ=SECONDLY without BYSECOND adds every interval.
				while(start < end && (this.count == 0 || temp.Count < this.count))
				{
					if (this.count == 0 || temp.Count < this.count)
						al.Add(start);
					start = this.AddInterval(start, this.realInterval, this.realDepth);
				}
			}
        }
		#endregion

        #region AddDates
        // Add the dates to the final arraylist if it is valid (less than endDate and greater than startDate)
        // Handle setPos variable as well
        private void AddDates(ref ArrayList al, ref ArrayList bl, int depth)
        {
            // At the branch that owns BYSETPOS, positions pick from the period's collected hits: a
            // positive p takes the p-th and a negative one counts from the end, while 0 or a
            // position past the list is skipped. For example, hits [a, b, c] with BYSETPOS=-1,1
            // add c and then a, in the order the positions are listed.
            if (this.usebySetPos && this.setPosDepth == depth) // BYSETPOS - only add
            {
                foreach (int i in this.bySetPos)
                {
                    if (this.count == 0 || temp.Count < this.count)
                    {
                        int ind = 0;
                        if (i > 0)
                            ind = i - 1;
                        else
                            ind = bl.Count + i;
                        if (ind < bl.Count && ind >= 0)
                        {
                            // Here COUNT is checked for every target list, but hits before
                            // dateStart are dropped only when writing into the final list.
                            if (al == this.temp)
                            {
                                if ((DateTime)bl[ind] >= this.dateStart)
                                    al.Add(bl[ind]);
                            }
                            else
                                al.Add(bl[ind]);
                        }
                    }
                }
            }
            else
            {
                // Into an outer tempAL every hit passes, so the outer level can still apply
                // BYSETPOS; only the final list filters by dateStart and COUNT.
                foreach (DateTime d in bl)
                {
                    if (al == this.temp)
                    {
                        if ((this.count == 0 || temp.Count < this.count) && d >= this.dateStart)
                            al.Add(d);
                    }
                    else
                        al.Add(d);
                }
            }
            // bl is emptied so the caller's tempAL starts the next period with no hits.
            bl.Clear();
        }       
        #endregion

        #region GetByDays
        /// <summary>
		/// Parses the recurrance rule for all of the BY* and sets the appropriate variables
		/// </summary>
		private void GetByDays()
		{   
			
			// Each BY part sets its flag and marks entries in its array. Nothing is cleared, so a
			// second call marks the same entries again.
			object obj;
			obj = this.data["BYMONTH"];
			string[] byMonthDays;
			string byMonthDay;
            if (obj != null)
            {
                // Months are read with Convert.ToInt32 outside any try, so a non-numeric month
                // throws FormatException; numbers outside 1 to 12 are ignored.
                byMonthDays = obj.ToString().Split(',');
                if (byMonthDays.Length == 1)
                    this.useSimpleMonths = true;
                foreach (string day in byMonthDays)
                {
					byMonthDay = day;
                    int var = Convert.ToInt32(byMonthDay);
                    if (var <= 12 && var >= 1)
                    {
                        this.byMonth[var] = true;
                        this.usebyMonth = true;
                    }
                }
            }
			
			// WKST falls back to Monday when it is absent or not one of the seven codes.
			obj = this.data["WKST"];
			if (obj != null)
			{
				string wks = obj.ToString();
				switch (wks)
				{
					case "SU":
						this.wkStart = DayOfWeek.Sunday;
						break;
					case "MO":
						this.wkStart = DayOfWeek.Monday;
						break;
					case "TU":
						this.wkStart = DayOfWeek.Tuesday;
						break;
					case "WE":
						this.wkStart = DayOfWeek.Wednesday;
						break;
					case "TH":
						this.wkStart = DayOfWeek.Thursday;
						break;
					case "FR":
						this.wkStart = DayOfWeek.Friday;
						break;
					case "SA":
						this.wkStart = DayOfWeek.Saturday;
						break;
					default:
						this.wkStart = DayOfWeek.Monday;
						break;
				}
			}
            else
                this.wkStart = DayOfWeek.Monday;

            obj = this.data["BYDAY"];
            if (obj != null)
            {
                // BYDAY=MO,WE,FR marks indexes 1, 3 and 5. A single entry also sets useSimpleDays,
                // so after each match the day scan jumps a whole week.
                this.usebyDay = true;
                string[] days = obj.ToString().Split(',');
                if (days.Length == 1)
                    this.useSimpleDays = true;
                foreach (string day in days)
                {
                    switch (day)
                    {
                        case "SU":
                            this.byDay[0] = true;
                            this.usebyDay = true;
                            break;
                        case "MO":
                            this.byDay[1] = true;
                            this.usebyDay = true;
                            break;
                        case "TU":
                            this.byDay[2] = true;
                            this.usebyDay = true;
                            break;
                        case "WE":
                            this.byDay[3] = true;
                            this.usebyDay = true;
                            break;
                        case "TH":
                            this.byDay[4] = true;
                            this.usebyDay = true;
                            break;
                        case "FR":
                            this.byDay[5] = true;
                            this.usebyDay = true;
                            break;
                        case "SA":
                            this.byDay[6] = true;
                            this.usebyDay = true;
                            break;
                        default:
                            // Monthly events
                            {
                                // Any other entry is read as an ordinal followed by a two-letter
                                // weekday, so -2FR splits into "-2" and "FR". A leading minus
                                // stores bit 2 instead of bit 1, an ordinal that fails to parse
                                // becomes 0, and ordinals above 53 are capped. An entry shorter
                                // than two characters makes Substring throw.
                                string when = day.Substring(0, day.Length - 2);
                                string on = day.Substring(day.Length - 2);

                                this.usebyDayMonthly = true;
                                int ad = 1; // 1 = Forward occurence of this day, 2 = backwards occurence
                                if (when.Length > 0 && when[0] == '-')
                                {
                                    ad = 2;
                                    when = when.Substring(1);
                                }
                                int mDay = 0;
                                try
                                {
                                    mDay = Convert.ToInt32(when);
                                }
                                catch { }
                                if (mDay > 53)
                                    mDay = 53;
                                switch (on)
                                {
                                    case "SU":
                                        this.byDayMonthly[0, mDay] |= ad;
                                        this.byDay[0] = true;
                                        break;
                                    case "MO":
                                        this.byDayMonthly[1, mDay] |= ad;
                                        this.byDay[1] = true;
                                        break;
                                    case "TU":
                                        this.byDayMonthly[2, mDay] |= ad;
                                        this.byDay[2] = true;
                                        break;
                                    case "WE":
                                        this.byDayMonthly[3, mDay] |= ad;
                                        this.byDay[3] = true;
                                        break;
                                    case "TH":
                                        this.byDayMonthly[4, mDay] |= ad;
                                        this.byDay[4] = true;
                                        break;
                                    case "FR":
                                        this.byDayMonthly[5, mDay] |= ad;
                                        this.byDay[5] = true;
                                        break;
                                    case "SA":
                                        this.byDayMonthly[6, mDay] |= ad;
                                        this.byDay[6] = true;
                                        break;
                                }
                            }
                            break;
                    }
                }
            }

            string maxOccurence;
            obj = this.data["BYMONTHDAY"];
            if (obj != null)
            {
                string[] mDays = obj.ToString().Split(',');
                if (mDays.Length == 1)
                    this.useSimpleMonthDay = true;
                foreach (string mDay in mDays)
                {
					// Values are stored by magnitude, bit 1 for positive and bit 2 for negative,
					// so 15,-1 sets bit 1 at 15 and bit 2 at 1. Values that fail to parse or
					// exceed 31 throw inside the try and are skipped, but usebyMonthDay is already
					// set.
					maxOccurence = mDay;
                    this.usebyMonthDay = true;
                    int ad = 1;
					if (maxOccurence.Length > 0 && maxOccurence[0] == '-')
					{
						ad = 2;
						maxOccurence = maxOccurence.Substring(1);
					}
					try
					{
    					this.byMonthDay[Convert.ToInt32(maxOccurence)] |= ad;
	                }
					catch{}
                }
            }

            obj = this.data["BYYEARDAY"];
            if (obj != null)
            {
                string[] yDays = obj.ToString().Split(',');
                if (yDays.Length == 1)
                    this.useSimpleYearDay = true;
                foreach (string yDay in yDays)
                {
					// Same scheme as BYMONTHDAY, with day numbers up to 366.
					maxOccurence = yDay;
                    this.usebyYearDay = true;
                    int ad = 1;
					if (maxOccurence.Length > 0 && maxOccurence[0] == '-')
					{
						ad = 2;
						maxOccurence = maxOccurence.Substring(1);
					}
					try
					{
    					this.byYearDay[Convert.ToInt32(maxOccurence)] |= ad;
	                }
					catch{}
                }
            }

            obj = this.data["BYWEEKNO"];
            if (obj != null)
            {
                string[] wNos = obj.ToString().Split(',');
                if (wNos.Length == 1)
                    this.useSimpleWeekNo = true;
                foreach (string wNo in wNos)
                {
					// Same scheme, with week numbers up to 54, the array's last index.
					maxOccurence = wNo;
                    this.usebyWeekNo = true;
                    int ad = 1;
					if (maxOccurence.Length > 0 && maxOccurence[0] == '-')
					{
						ad = 2;
						maxOccurence = maxOccurence.Substring(1);
					}
					try
					{
    					this.byWeekNo[Convert.ToInt32(maxOccurence)] |= ad;
	                }
					catch{}
                }
            }

            obj = this.data["BYHOUR"];
            if (obj != null)
            {
                string[] hours = obj.ToString().Split(',');
                if (hours.Length == 1)
                    this.useSimpleHours = true;
                foreach (string hour in hours)
                {
					string hr = hour;
					try
					{
						// Only hours 0 to 23 are stored; a bad or out-of-range hour is skipped,
						// and the flag is set only by a stored hour.
						int h = Convert.ToInt32(hr);
						if (h >= 0 && h < 24)
						{
							this.byHour[h] = true;
							this.usebyHour = true;
						}
					}
					catch{}
                }
            }

            obj = this.data["BYMINUTE"];
            if (obj != null)
            {
                string[] minutes = obj.ToString().Split(',');
                if (minutes.Length == 1)
                    this.useSimpleMinutes = true;
                foreach (string minute in minutes)
                {
					try
					{
    					// A value outside 0 to 59 throws on the index and is skipped; the flag is
    					// set only after a successful store, and BYSECOND below works the same
    					// way.
    					this.byMinute[Convert.ToInt32(minute)] = true;
						this.usebyMinute = true;
					}
					catch{}
                }
            }

            obj = this.data["BYSECOND"];
            if (obj != null)
            {
                string[] seconds = obj.ToString().Split(',');
                if (seconds.Length == 1)
                    this.useSimpleSeconds = true;
                foreach (string second in seconds)
                {
					string sec = second;
					try
					{
    					this.bySecond[Convert.ToInt32(sec)] = true;
						this.usebySecond = true;
					}
					catch{}
                }
            }

            obj = this.data["BYSETPOS"];
            if (obj != null)
            {
                string[] setPoses = obj.ToString().Split(',');
                // There is one slot per listed entry. i++ is evaluated before Convert.ToInt32, so
                // an entry that fails to parse leaves its slot at 0, which AddDates never selects.
                this.bySetPos = new int[setPoses.Length];
                int i = 0;
                foreach (string setPos in setPoses)
                {
                    this.usebySetPos = true;
					try
					{
		   				this.bySetPos[i++] = Convert.ToInt32(setPos);
					}
					catch{}
                }
            }
        }
        #endregion
		
		/// <summary>
		/// Parse the rest of the RRULE to get the internal and end date
		/// </summary>
		private void GetVars()
		{
			object obj;
            obj = this.data["INTERVAL"];
            if (obj != null)
            {
                // INTERVAL and COUNT use Convert.ToInt32 outside any try, so a non-numeric value
                // throws FormatException out of the constructor or GetDates.
                this.interval = Convert.ToInt32((string)obj);
            }

			
			obj = this.data["COUNT"];
            if (obj != null)
            {
                this.count = Convert.ToInt32((string)obj);
            }

            obj = this.data["UNTIL"];
            // currentDate is copied from dateStart on every call, so it reflects dateStart as of
            // the latest parse.
            this.currentDate = this.dateStart;
            if (obj != null)
            {
                this.useuntil = true;
				// UNTIL is parsed with VCardDate, and the earlier of it and any endDate already
				// set wins, so UNTIL can shorten the caller's range but never extend it.
				DateTime until = new EvbeDex.Standards.Contacts.VCardDate((string)data["UNTIL"], null).Date;
				if (this.endDate.Ticks == 0 || until < this.endDate)
					this.endDate = until;
            }
            // INTERVAL=0 or below becomes 1.
            if (this.interval < 1)
                this.interval = 1;
		}
	}
}
