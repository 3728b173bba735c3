/*
 * Serializable record of a repeat pattern: its type, count, interval, day, week and month
 * selectors, and an end date kept as a string.
 */
namespace EvbeDex.ActiveSync
{
    [System.Serializable]
    public class Recurrence
    {
        public RecurrenceType Type;
        public int Occurrences;
        public int Interval;
        public int WeekOfMonth;
        public int DayOfWeek;
        public int MonthOfYear;
        public string Until;
        public int DayOfMonth;
    }
}
