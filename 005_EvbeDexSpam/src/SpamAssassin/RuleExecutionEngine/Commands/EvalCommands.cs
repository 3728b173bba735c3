using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    /// <summary>
    /// An eval: rule, calling a check function that this engine does not implement. It is logged
    /// as unsupported and never fires.
    /// </summary>
    public abstract class EvalCommand : CommandBase
    {
        protected EvalCommand(RuleBase rule, string function, string[] arguments)
            : base(rule)
        {
            Function = function;
            Arguments = arguments;
        }

        public string Function { get; private set; }
        public string[] Arguments { get; private set; }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            DebugLogger.LogUnsupportedRule(Rule.Rule, currentContext);
            return false;
        }
    }

    /// <summary>A body eval: rule</summary>
    public class BodyEvalCommand : EvalCommand
    {
        public BodyEvalCommand(RuleBase rule, string function, string[] arguments) : base(rule, function, arguments) { }

        public override RulePrecedence Precedence { get { return RulePrecedence.BodyEval; } }
    }

    /// <summary>A header eval: rule</summary>
    public class HeaderEvalCommand : EvalCommand
    {
        public HeaderEvalCommand(RuleBase rule, string function, string[] arguments) : base(rule, function, arguments) { }

        public override RulePrecedence Precedence { get { return RulePrecedence.HeaderEval; } }
    }
}
