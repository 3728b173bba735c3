/*
 * Holds a rule's description text and produces no command. CommandCache copies its Rule text onto
 * the command with the same rule name.
 */
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    public class DescribeRule : RuleBase
    {
        public DescribeRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
            : base(ruleName, rule, sourceFilename, rawRule, pluginName)
        {
        }

        public override CommandBase GetCommand()
        {
            return null;
        }
    }
}
