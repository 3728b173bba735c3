/*
 * Matches when the message has a header field with the given name, whatever its value.
 */
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    public class HeaderExistsCommand : CommandBase
    {
        private readonly string _headerValueToCheck;

        public HeaderExistsCommand(string headerValueToCheck, RuleBase rule) : base(rule)
        {
            _headerValueToCheck = headerValueToCheck;
        }

        public override RulePrecedence Precedence { get { return RulePrecedence.HeaderExists; } }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            // Looks up the lower-cased name, as the other commands do when they query the header
            // field map, so "Subject" and "SUBJECT" find the same entry.
            return currentContext.Message.HeaderFieldMap.ContainsKey(_headerValueToCheck.ToLowerInvariant());
        }
    }
}
