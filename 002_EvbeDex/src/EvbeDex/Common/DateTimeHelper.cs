namespace EvbeDex.Common
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Helps with converting a DateTime object to and from a string representation
	/// </summary>
	public static class DateTimeHelper
	{
		/// <summary>
		/// Returns a string representation of a DateTime, using the InvariantInfo culture
		/// </summary>
		public static string ToString(DateTime dt)
		{
			// "s" is the sortable pattern yyyy-MM-ddTHH:mm:ss. It carries no offset and no
			// fraction, so 12:30:45.9 round-trips as 12:30:45.
			return dt.ToString("s", DateTimeFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Returns a DateTime object from the specified string
		/// </summary>
		public static DateTime FromString(string s)
		{
			// Invariant culture lets this parse the "s" output the same way under any locale.
			// Surrounding whitespace is allowed.
			return DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces);
		}
	}
}
