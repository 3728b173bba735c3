namespace EvbeDex.Common.Text
{
    /// <summary>
    /// Picks addresses out of address text.
    /// </summary>
    public class EmailParser
    {
        /// <summary>
        /// The bare address of "Name &lt;a@b&gt;", or the text itself when it has no angle brackets
        /// </summary>
        public static string GetEmailAddress(string text)
        {
            int open = text.LastIndexOf('<');
            int close = text.IndexOf('>', open + 1);
            if (open != -1 && close != -1)
                return text.Substring(open + 1, close - open - 1).Trim();
            return text.Trim();
        }
    }
}
