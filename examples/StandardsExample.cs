/*
 * Loads an iCalendar file and prints, for each event, its summary, its recurrence frequency and up
 * to three dates found by DatesInRange. It then loads a vCard and prints its given and family name
 * and every email address.
 */
using System;
using EvbeDex.Standards.Calendaring;
using EvbeDex.Standards.Contacts;

namespace Examples
{
    /// <summary>The next three occurrences of each event of a calendar, and a card's name and emails.</summary>
    public static class StandardsExample
    {
        public static void Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Examples.exe standards <file.ics> <file.vcf>");
                return;
            }
            VCalendar calendar = VCalendar.Load(args[0]);
            foreach (Event e in calendar.EventList)
            {
                // The window starts one day before the event's start date and spans five years;
                // only its first three dates are printed.
                DateTime from = e.DateStart.Date.AddDays(-1);
                DateTime[] dates = e.DatesInRange(from, from.AddYears(5), calendar, TimeSpan.Zero);
                Console.WriteLine("{0} ({1}):", e.Summary, e.RecurringFrequency);
                for (int i = 0; i < dates.Length && i < 3; i++)
                    Console.WriteLine("  {0:yyyy-MM-dd HH:mm} UTC", dates[i]);
            }
            VCard card = VCard.Load(args[1]);
            Console.WriteLine("{0} {1}", card.Name.GivenName, card.Name.FamilyName);
            foreach (Email email in card.AllEmails)
                Console.WriteLine("  " + email.EmailAddress);
        }
    }
}
