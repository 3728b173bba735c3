/*
 * Turns a body rule's text into a command. A Perl-style match such as /.../, m!...! or m{...}
 * becomes a regex command. The form eval:name('a','b') becomes an eval command with its quoted
 * arguments, and anything else is unsupported. The regex path applies tag replacement for
 * ReplaceTags rules and converts the Perl pattern to a .NET regex. It then picks the raw body, or
 * body plus URIs, as the target based on the raw rule text.
 */
using System.Text;
using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    public class BodyRule : RuleBase
    {
        /// <summary>
        /// Matches a rule that starts with /pattern/, with m followed by a delimiter that appears
        /// again later, or with m{...}.
        /// </summary>
        private const string BodyInnerRuleRegex = "^/.*/|^m(.).*\\1.*|^m{.*}.*";

        public BodyRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
            : base(ruleName, rule, sourceFilename, rawRule, pluginName)
        {
        }

        public override CommandBase GetCommand()
        {
            CommandBase returnCommand = null;

            if (Regex.Match(Rule, BodyInnerRuleRegex).Success)
            {
                returnCommand = GetBodyRegexCommand();
            }
            else if (Rule.StartsWith("eval:"))
            { 
                returnCommand = GetBodyEvalCommand();
            }
            
            // Never returns null, so the cache always receives a command, supported or not.
            return returnCommand ?? new UnsupportedCommand(this);
        }

        #region CommandBase Parse Calls internal

        private CommandBase GetBodyEvalCommand()
        {
            // For example, eval:check('a','b') yields func "check" and params "'a','b'"; the
            // quotes are required for the parameters to be captured.
            var check = new Regex("eval:(?<func>[A-Z0-9a-z_]*)\\((?<params>(?:'.*?')*)\\)");
            var match = check.Match(Rule);
            if (!match.Success)
                return new UnsupportedCommand(this);

            var funcName = match.Groups["func"].Value;
            if (string.IsNullOrEmpty(funcName))
                return new UnsupportedCommand(this);

            string parameterGroups = match.Groups["params"].Value;
            // Splitting on commas also cuts quoted arguments that contain commas; the loop below
            // rejoins those pieces.
            string[] parms = parameterGroups.Split(new[] { ',' });
            var paramList = new System.Collections.Generic.List<string>();
            // An empty parameter list gives no arguments rather than one empty string.
            if (parameterGroups != string.Empty)
            {
                for (int i = 0; i < parms.Length; i++)
                {
                    string parm = parms[i].Trim();
                    // A piece quoted at both ends is a whole argument, so "'a'" becomes a. A piece
                    // that does not start with a quote is not added.
                    if (parm.StartsWith("'") && parm.EndsWith("'"))
                    {
                        paramList.Add(parm.Replace("'", ""));
                    }
                    else if (parm.StartsWith("'") && !parm.EndsWith("'")) //This is cases where there is a comma inside a parameter
                    {
                        int paramStart = i;
                        // The pieces are joined again with the commas that split them, so 'a,b'
                        // stays "a,b".
                        while (!parms[i].EndsWith("'") && i < parms.Length)
                        {
                            i++;
                        }
                        int paramEnd = i;
                        if (parms[i] != string.Empty)
                        {
                            var actualParm = new StringBuilder();
                            for (int copyIndex = paramStart; copyIndex <= paramEnd; copyIndex++)
                            {
                                if (copyIndex > paramStart)
                                    actualParm.Append(',');
                                actualParm.Append(parms[copyIndex]);
                            }
                            // Every quote character is stripped from the joined text, including
                            // any inside it.
                            paramList.Add(actualParm.ToString().Replace("'", ""));
                        }
                    }
                }
            }

            return new BodyEvalCommand(this, funcName, paramList.ToArray());
        }

        private CommandBase GetBodyRegexCommand()
        {
            string perlRegex = Rule;

            // Only rules from the ReplaceTags plugin get tag substitution before conversion.
            if (IsReplaceable)
            {
                perlRegex = ReplacableRuleCache.ProcessReplacement(perlRegex);
            }

            Regex regexFromPerl = RegexConverter.ConvertFromPerl(perlRegex);

            // The raw rule is checked because Rule holds only the pattern. Rules starting with
            // rawbody target the raw body; all others get RawBodyAndUri.
            BodyTarget bodyTarget = RawRule.StartsWith("rawbody") ? BodyTarget.RawBody : BodyTarget.RawBodyAndUri;

            // The converted regex is passed on as pattern text plus its options.
            return new BodyRegexCommand(this, regexFromPerl.ToString(), regexFromPerl.Options, bodyTarget);
        }
        #endregion

    }
}
