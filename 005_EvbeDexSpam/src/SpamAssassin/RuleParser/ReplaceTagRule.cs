/*
 * Rule that only registers its raw text in ReplacableRuleCache, with a null value, when
 * constructed. It produces no command: GetCommand returns null.
 */
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    public class ReplaceTagRule : RuleBase
    {
        public ReplaceTagRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
            : base(ruleName, rule, sourceFilename, rawRule, pluginName)
        {
            ReplacableRuleCache.AddRule(rawRule, null);
        }

        public override CommandBase GetCommand()
        {
            return null;
        }
    }
}
