/*
 * Placeholder rule whose command is always an UnsupportedCommand, which CommandCache removes after
 * loading.
 */
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    public class UnsupportedRule : RuleBase
    {

        public override CommandBase GetCommand()
        {
            return new UnsupportedCommand(this);
        }
    }
}
