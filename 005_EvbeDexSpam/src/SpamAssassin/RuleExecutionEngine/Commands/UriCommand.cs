/*
 * Tests a message's URIs against one rule's regular expression and returns true at the first URI
 * that matches, false when none does or the message has none.
 */
using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
	public class UriCommand : CommandBase
	{
		private readonly Regex regex;

		public UriCommand(RuleBase rule)
			: base(rule)
		{ }

		public UriCommand(RuleBase rule, string regexPattern, RegexOptions baseOptions)
			: base(rule)
		{
			regex = new Regex(regexPattern, baseOptions);
		}

		public override RulePrecedence Precedence
		{
			get { return RulePrecedence.UriRule; }
		}

		public override bool Execute(RuleProcessingContext currentContext)
		{
			bool foundMatch = false;

			foreach (var uri in currentContext.Message.MessageUris)
			{
				string testUri = uri;
				if (!testUri.StartsWith("http"))
					testUri = uri.Insert(0, "http://");

				if (!regex.Match(testUri).Success)
					continue;

				foundMatch = true;
				break;
			}

			return foundMatch;
		}
	}
}
