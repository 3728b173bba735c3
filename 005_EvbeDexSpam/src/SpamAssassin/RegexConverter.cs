using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvbeDex.Spam.SpamAssassin
{
    public class RegexConverter
    {
        /// <summary>
        /// Accepts "/pattern/flags" or "m&lt;delim&gt;pattern&lt;delim&gt;flags", where "m{...}"
        /// closes with '}'. For "m{ab}i" the pattern is "ab" and the flags are "i".
        /// </summary>
        public static Regex ConvertFromPerl(string regexToConvert)
        {
            string baseRegex;
            char delimiter = '/';
            if(regexToConvert.StartsWith("m"))
            {
                char theDelimiter = regexToConvert[1];
                delimiter = theDelimiter == '{' ? '}' : theDelimiter;
                // The pattern ends at the last closing delimiter, so delimiter characters inside
                // the pattern are kept.
                baseRegex = regexToConvert.Substring(regexToConvert.IndexOf(theDelimiter) + 1, 
                                                          regexToConvert.LastIndexOf(delimiter) -
                                                          (regexToConvert.IndexOf(theDelimiter) + 1));
            }
            else
            {
                baseRegex = regexToConvert.Substring(regexToConvert.IndexOf('/') + 1,
                    regexToConvert.LastIndexOf('/') - (regexToConvert.IndexOf('/') + 1));
            }

            // Replace \n with Crlf matching because \n doesn't fully match within the spam rule.
            //   Example:  AP21 (http://spamassassin.apache.org/tests_3_1_x/20_advance_fee.cf.html)
            //
            // If rule already has \r defined, then don't make this change.
            //   Example:  RCVD_FAKE_STRING_001 
            if(baseRegex.IndexOf(@"\n") != -1 && 
                baseRegex.IndexOf(@"\r") == -1)
            {
                baseRegex = baseRegex.Replace(@"\n", @"(?:\r\n|\n)");
            }
            string regexFlags = regexToConvert.Substring(regexToConvert.LastIndexOf(delimiter) + 1);

            // We can't convert all regexes with this method, so we're going
            // to take the 'default' flags per regex documentation found
            // at http://spamassassin.apache.org/tests_3_1_x/20_advance_fee.cf.html
            //
            // Look for five letters for which .Net will find equivalents. We then apply each of them.
            // If we get an invalid letter from the perl set, we should take note and account for it
            // later in code.  
            List<RegexOptions> regexOptions = new List<RegexOptions>();

            // Perl flags with no equivalent here are ignored without any error.
            foreach(char c in regexFlags)
            {
                switch(c)
                {
                    case 'm':
                        regexOptions.Add(RegexOptions.Multiline);
                        break;
                    case 'i':
                        regexOptions.Add(RegexOptions.IgnoreCase);
                        break;
                    case 'x':
                        regexOptions.Add(RegexOptions.IgnorePatternWhitespace);
                        break;
                    case 'o':
                        // Perl's compile-once flag is mapped to a compiled .NET regex.
                        regexOptions.Add(RegexOptions.Compiled);
                        break;
                    case 's':
                        regexOptions.Add(RegexOptions.Singleline);
                        break;
                }
            }

            RegexOptions toBePassed = RegexOptions.None;
            for(int i = 0; i < regexOptions.Count; i++)
            {
                if(i == 0)
                {
                    toBePassed = regexOptions[i];
                }
                else
                {
                    toBePassed |= regexOptions[i];
                }
            }

            return new Regex(baseRegex, toBePassed);
        }
    }
}
