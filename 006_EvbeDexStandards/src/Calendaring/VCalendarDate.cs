using System;
using EvbeDex.Standards.Contacts;

namespace EvbeDex.Standards.Calendaring
{
    /// <summary>
    ///  Implements a type of serialized date used by iCalendar standards.
    /// </summary>
    [Serializable]
    public class VCalendarDate:VCardDate
    {
        /// <summary>
        ///  Default constructor.
        /// </summary>
        public VCalendarDate()
            : base()
        {

        }

        /// <summary>
        ///  Constructs a date from the item parts.
        /// </summary>
        /// <param name="text">The serialized date.</param>
        /// <param name="typeArr">An array of types.</param>
        public VCalendarDate(string text, string[] typeArr)
        {
            Text = text;
            // Text must be assigned before setDate, which derives the date from it; types are
            // applied afterwards.
            setDate();
            SetTypes(typeArr);
        }
    }
}
