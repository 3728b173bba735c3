/*
 * Command for rules that cannot be executed. It has no precedence, and Execute returns false for
 * every context, so such a rule never matches.
 */
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    public class UnsupportedCommand : CommandBase
    {
        public UnsupportedCommand(RuleBase rule)
            : base(rule)
        {
        }

        public override RulePrecedence Precedence
        {
            get { return RulePrecedence.None; }
        }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            return false;
        }
    }
}
