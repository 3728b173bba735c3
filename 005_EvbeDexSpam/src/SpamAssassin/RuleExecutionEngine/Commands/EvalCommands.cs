using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    /// <summary>
    /// A body eval: rule, calling a check function that this engine does not implement. It is
    /// logged as unsupported and never fires.
    /// </summary>
    public class BodyEvalCommand : CommandBase
    {
        public BodyEvalCommand(RuleBase rule, string function, string[] arguments)
            : base(rule)
        {
            Function = function;
            Arguments = arguments;
        }

        public string Function { get; private set; }
        public string[] Arguments { get; private set; }

        public override RulePrecedence Precedence { get { return RulePrecedence.BodyEval; } }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            DebugLogger.LogUnsupportedRule(Rule.Rule, currentContext);
            return false;
        }
    }

    /// <summary>
    /// A header eval: rule, calling a check function that this engine does not implement. It is
    /// logged as unsupported and never fires.
    /// </summary>
    public class HeaderEvalCommand : CommandBase
    {
        public HeaderEvalCommand(RuleBase rule, string function, string[] arguments)
            : base(rule)
        {
            Function = function;
            Arguments = arguments;
        }

        public string Function { get; private set; }
        public string[] Arguments { get; private set; }

        public override RulePrecedence Precedence { get { return RulePrecedence.HeaderEval; } }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            DebugLogger.LogUnsupportedRule(Rule.Rule, currentContext);
            return false;
        }
    }
}
