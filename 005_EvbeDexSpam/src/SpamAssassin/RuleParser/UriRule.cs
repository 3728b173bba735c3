/*
 * Turns a uri rule's Perl-style pattern into a UriCommand.
 */
#region

using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

#endregion

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
	public class UriRule : RuleBase
	{
		public UriRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
			: base(ruleName, rule, sourceFilename, rawRule, pluginName)
		{

		}

		public override CommandBase GetCommand()
		{
            string pattern = Rule;
            // Replaceable rules are passed through ReplacableRuleCache.ProcessReplacement before
            // conversion, so the converter sees the processed text.
            if (IsReplaceable)
                pattern = ReplacableRuleCache.ProcessReplacement(pattern);
			Regex rx = RegexConverter.ConvertFromPerl(pattern);
			// The converted regex is passed on as its pattern string plus its options.
			return new UriCommand(this, rx.ToString(), rx.Options);
		}
	}
}
