/*
 * Parses a header rule into a command. GetCommand tries, in order, the regex form "Name =~
 * /pattern/" or its negated "!~" form, then "exists:Name", then the eval form, and falls back to
 * an unsupported command. The regex path splits the rule at the operator into a header name and a
 * Perl pattern, applies ReplaceTags substitution and converts the pattern. It then maps MESSAGEID
 * to Message-ID, splits off a ":addr"-style subcheck and reads any "[if-unset: value]" fallback
 * before building a HeaderRegexCommand.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    public class HeaderRule : RuleBase
    {
        /// <summary>
        /// Tried first, so a rule matching it never reaches the exists or eval checks.
        /// </summary>
        private const string HeaderInnerRuleRegex = "^(?:\\w|-|\\:)* ?=~|!~ ?/.*/.*$";
        /// <summary>
        /// Matches "exists:" followed by the header name.
        /// </summary>
        private const string HeaderInnerRuleExists = "^exists:\\w*";

        public HeaderRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
            : base(ruleName, rule, sourceFilename, rawRule, pluginName)
        {
        }

        public override CommandBase GetCommand()
        {
            CommandBase returnCommand = null;

            if (Regex.Match(Rule, HeaderInnerRuleRegex).Success)
            {
                returnCommand = GetHeaderRegexCommand();
            }
            else if (Regex.Match(Rule, HeaderInnerRuleExists).Success)
            {
                returnCommand = GetHeaderExistsCommand();
            }
            else if (Rule.StartsWith("eval:"))
            {
                returnCommand = GetHeaderEvalCommand();
            }

            return returnCommand ?? new UnsupportedCommand(this);
        }

        #region CommandBase Parse Calls internal

        private CommandBase GetHeaderEvalCommand()
        {
            var check = new Regex("eval:(?<func>[A-Z0-9a-z_]*)\\((?<params>(?:'.*?')*)\\)");
            var match = check.Match(Rule);
            if (!match.Success)
                return new UnsupportedCommand(this);

            var funcName = match.Groups["func"].Value;
            if (string.IsNullOrEmpty(funcName))
                return new UnsupportedCommand(this);

            // For example, eval:f('a,b','c') captures "'a,b','c'". That splits into "'a", "b'" and
            // "'c'", and the loop rejoins them into the arguments "a,b" and "c".
            string parameterGroups = match.Groups["params"].Value;
            string[] parms = parameterGroups.Split(new[] {','});
            var paramList = new List<string>();
            // An empty parameter list gives no arguments rather than one empty string.
            if (parameterGroups != string.Empty)
            {
                for (int i = 0; i < parms.Length; i++)
                {
                    string parm = parms[i].Trim();
                    // A piece quoted at both ends is a whole argument with its quotes removed. A
                    // piece that does not start with a quote is not added.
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
                            paramList.Add(actualParm.ToString().Replace("'", ""));
                        }
                    }
                }
            }

            return new HeaderEvalCommand(this, funcName, paramList.ToArray());
        }

        private CommandBase GetHeaderExistsCommand()
        {
            // Takes the text after the first colon, so "exists:X-Spam" gives X-Spam; anything
            // after a second colon is cut off.
            string headerValueToCheck = Rule.Split(new[] {':'})[1];
            return new HeaderExistsCommand(headerValueToCheck, this);
        }

        private CommandBase GetHeaderRegexCommand()
        {
            // IndexOf > 0 requires a name before the operator; a rule without "=~" there is parsed
            // as the "!~" form.
            bool isPositive = Rule.IndexOf("=~") > 0;
            // For example, "Subject =~ /foo/i" gives the name Subject; the pattern "/foo/i" is
            // taken on the next line.
            string headerValueToCheck = isPositive ? Rule.Substring(0, Rule.IndexOf("=~")).Trim() : Rule.Substring(0, Rule.IndexOf("!~")).Trim();
            // The start is just past the two-character operator, and the length runs to the end of
            // the rule, before trimming.
            string perlRegex = Rule.Substring(Rule.IndexOf(isPositive ? "=~" : "!~") + 2, Rule.Length - (Rule.IndexOf(isPositive ? "=~" : "!~") + 2)).Trim();
            if (IsReplaceable)
            {
                perlRegex = ReplacableRuleCache.ProcessReplacement(perlRegex);
            }

            Regex regex = RegexConverter.ConvertFromPerl(perlRegex);

            // The rename runs before the subcheck split, so only a bare MESSAGEID is mapped.
            headerValueToCheck = ConvertInvalidHeaderValueToCheck(headerValueToCheck);

            // For example, "[if-unset: unknown]" gives the condition "unknown"; the optional space
            // after the colon is not captured.
            var conditionalCheck = Regex.Match(Rule, "\\[if-unset: ?(?<condition>.*)\\]");
            string subCheck = string.Empty;
            // "From:addr" gives header From and subcheck addr. Only the part after the first colon
            // is kept.
            if (headerValueToCheck.Contains(":"))
            {
                var headerValueToCheckParts = headerValueToCheck.Split(':');
                headerValueToCheck = headerValueToCheckParts[0];
                subCheck = headerValueToCheckParts[1];
            }
            string conditional = conditionalCheck.Success ? conditionalCheck.Groups["condition"].Value : string.Empty;
            // The operator decides negation, and the fallback flag is set only when an if-unset
            // clause was found.
            return new HeaderRegexCommand(headerValueToCheck, !isPositive, conditionalCheck.Success, conditional, subCheck, regex.ToString(), regex.Options, this);
        }

        /// <summary>
        /// Only MESSAGEID is renamed; every other name passes through unchanged.
        /// </summary>
        private static string ConvertInvalidHeaderValueToCheck(string headerValueToCheck)
        {
            switch (headerValueToCheck)
            {
                case "MESSAGEID":
                    return "Message-ID";
            }
            return headerValueToCheck;
        }
        #endregion
    }
}
