namespace System 
{
    //Class to contain extension methods for all c# types
    public static partial class System_ExtensionMethods7BCA73B06BAB478aA3AC6AC60979BA25
    {
        /// <summary>
        /// True when the string is neither null nor empty
        /// </summary>
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// True when the string holds something other than white space
        /// </summary>
        public static bool HasValueTrimmed(this string value)
        {
            return value != null && value.Trim().Length > 0;
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Case-sensitive comparison in the invariant culture; null equals only null
        /// </summary>
        public static bool EqualsInvariant(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.InvariantCulture);
        }

        public static bool StartsWithInvariant(this string value, string start)
        {
            return value != null && value.StartsWith(start, StringComparison.InvariantCulture);
        }

        public static bool EndsWithInvariant(this string value, string end)
        {
            return value != null && value.EndsWith(end, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// IndexOf where a '?' in the pattern matches any one character; -1 when not found
        /// </summary>
        public static int IndexOfWithQuestionMark(this string value, string pattern, int startIndex)
        {
            for (int i = startIndex; i <= value.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && (pattern[j] == '?' || pattern[j] == value[i + j]))
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Splits on the separator and trims every part
        /// </summary>
        public static string[] SplitAndTrim(this string value, char separator)
        {
            string[] parts = value.Split(separator);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = parts[i].Trim();
            return parts;
        }

        /// <summary>
        /// Joins the parts from startIndex on with the separator; "" when there are none
        /// </summary>
        public static string JoinRemainingParts(this string[] parts, string separator, int startIndex)
        {
            if (startIndex >= parts.Length)
                return string.Empty;
            return string.Join(separator, parts, startIndex, parts.Length - startIndex);
        }

        public static TimeSpan Seconds(this int value)
        {
            return TimeSpan.FromSeconds(value);
        }
    }
}
