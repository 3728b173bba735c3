/*
 * Represents a score line among the parsed SpamAssassin rules; it yields a number instead of an
 * executable command.
 */
#region

using System;
using System.Globalization;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

#endregion

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
	public class ScoreRule : RuleBase
	{
		public ScoreRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
			: base(ruleName, rule, sourceFilename, rawRule, pluginName)
		{

		}


		public double GetScore()
		{
			// Drops the '#' and the character just before it, so "2.5 #x" becomes "2.5". Only the
			// first space-separated token is parsed, with the invariant culture, so "." is the
			// decimal point.
			string targetRule = Rule.IndexOf('#') > -1 ? Rule.Substring(0, Rule.IndexOf("#") - 1) : Rule;
			string[] tokens = targetRule.Split(' ');
			if (tokens.Length >= 1)
				return double.Parse(tokens[0], CultureInfo.InvariantCulture);
			return 0;
		}

		public override CommandBase GetCommand()
		{
			// A score rule has nothing to run, so it returns null.
			return null;
		}
	}
}
