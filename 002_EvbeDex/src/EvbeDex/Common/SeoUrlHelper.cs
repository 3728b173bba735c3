using System;
using System.Text.RegularExpressions;

namespace EvbeDex.Common
{
    /// <summary>
    /// SEO-related helpers
    /// </summary>
    public static class SeoUrlHelper
    {
        /// <summary>
        /// Common code for converting an input (ARROW, for example) into a more URL-friendly string (ARROW is Better!!, converts to "arrow-is-better")
        /// </summary>
        /// <param name="input">Original text that needs to be worked on</param>
        /// <returns>The URL friendly version of the text</returns>
        public static string MakeUrlFriendlyString(string input)
        {
            // Defaults: prefer about 50 characters, never cut past 60 when a dash allows it.
            return MakeUrlFriendlyString(input, 50, 60);
        }

        /// <summary>
        /// Common code for converting an input (ARROW, for example) into a more URL-friendly string (ARROW is Better!!, converts to "arrow-is-better")
        /// </summary>
        /// <param name="input">Original text that needs to be worked on</param>
        /// <param name="recommendedMaxLength">Preference for max length for the output (subject to readability)</param>
        /// <param name="absoluteMaxLength">Hard limit on the max length for the output</param>
        /// <returns>The URL friendly version of the text</returns>
        public static string MakeUrlFriendlyString(string input, int recommendedMaxLength, int absoluteMaxLength)
        {
            //"abc def" -> "abc-def"

            //"ABC DEF" -> "abc-def"

            //"ABC DEF GHI JKL MNO PQR STU VWXYZ" -> "abc-def-ghi-jkl-mno-pqr-stu-vwxyz"

            //"abc&def" -> "abcdef"

            //"abc    def" -> "abc-def"

            //"abc      def ghi" -> "abc-def-ghi"

            //"abc    def      ghi   jkl" -> "abc-def-ghi-jkl"

            //"400 rue st-pierre" -> "400-rue-st-pierre"

            // remove all non-urlable characters (except the space and dash, which will get handled next)

            string normalized = rxNonUrlable.Replace(input, "").Trim();

            // go ahead and find 'rxDashes' patterns and replace with single dash
            normalized = rxDashes.Replace(normalized, "-").Trim().ToLowerInvariant();

            // Kept so the noise-word pass can fall back to it if that pass leaves nothing.
            string condensed = normalized;

            // Are we done?
            if (normalized.Length <= absoluteMaxLength)
                return normalized;

            // build quick list of noise words, remove them

            normalized = rxNoiseWords.Replace(normalized, "-");

            // gotta re-squash normalized now

            normalized = rxDashes.Replace(normalized, "-").Trim();

            // Drops a single leading or trailing dash left by the replacement.
            if (normalized.Length > 1 && normalized.StartsWith("-"))
                normalized = normalized.Substring(1);
            if (normalized.Length > 1 && normalized.EndsWith("-"))
                normalized = normalized.Substring(0, normalized.Length - 1);

            if (normalized.Length == 0)
            {
                normalized = condensed;
            }

            // checking to see if we qualify now
            // if not, trim down to less than 60
            // so that we can trim down to final result
            if (normalized.Length > absoluteMaxLength)
            {
                //Find the first gap with at least 50 characters, trim to last gap before 60 or keep as is

                int indexOfMaxLengthDash = normalized.IndexOf('-', Math.Min(normalized.Length - 1, recommendedMaxLength));
                if (indexOfMaxLengthDash != -1 && indexOfMaxLengthDash < absoluteMaxLength)
                    return normalized.Substring(0, indexOfMaxLengthDash);

                //Find the last gap before 50 characters

                int indexOfRecommendedMaxLengthDash = normalized.LastIndexOf('-', Math.Min(normalized.Length - 1, recommendedMaxLength));
                // With no dash at all the text is returned whole and may still exceed
                // absoluteMaxLength.
                if (indexOfRecommendedMaxLengthDash != -1)
                    return normalized.Substring(0, indexOfRecommendedMaxLengthDash);

                //Else, just return the original output
            }

            return normalized;
        }

        private static Regex
            rxNonUrlable = new Regex(@"[^-a-zA-Z0-9_: ]", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            rxDashes = new Regex(@"[-_: ]+", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            rxNoiseWords = new Regex("(?:(?:-|^)(?:the|and|or|of|by|in|a|for)(?=-|$))+", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
