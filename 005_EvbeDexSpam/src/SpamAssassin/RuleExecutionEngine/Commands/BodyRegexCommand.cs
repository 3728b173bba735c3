#region

using System;
using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin.RuleParser;
using EvbeDex.ZallaLio.Mime;

#endregion

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
	public class BodyRegexCommand : CommandBase
	{
		public override RulePrecedence Precedence { get { return RulePrecedence.BodyRegex; } }

		public BodyRegexCommand(RuleBase rule, string regexPattern, RegexOptions baseRegexOptions, BodyTarget target)
			: base(rule)
		{
			_target = target;
			_regEx = new Regex(regexPattern, baseRegexOptions);
		}

		private readonly BodyTarget _target;
		private readonly Regex _regEx;

		/// <summary>
		/// A RawBody rule tries the raw body first. Every rule then tries each known text part, and
		/// the first match wins. A body rule then tries the decoded Subject, the body's first
		/// paragraph; no other header is part of the body.
		/// </summary>
		public override bool Execute(RuleProcessingContext currentContext)
		{
		    if (_target == BodyTarget.RawBody && _regEx.Match(currentContext.Message.RawBody).Success)
		        return true;
			foreach (var curPart in currentContext.Message.KnownTextPartStrings)
			{
				string html = curPart.Value.HtmlText;
				string plain = curPart.Value.PlainText;
			    // Empty HTML or plain text is skipped, so a part with only one form still gets
			    // checked.
			    if ((html.HasValue() && _regEx.Match(html).Success) || (plain.HasValue() && _regEx.Match(plain).Success))
                    return true;
			}
		    MimeHeaderField subject = currentContext.Message.Header.GetField("Subject");
		    return _target != BodyTarget.RawBody && subject != null && _regEx.Match(subject.DecodedValue).Success;
		}
	}
}
