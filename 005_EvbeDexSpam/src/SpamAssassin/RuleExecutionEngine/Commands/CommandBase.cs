/*
 * Abstract base for executable rule commands. Each command holds the rule it came from, a score, a
 * description and a precedence. Execute tests one message context and returns whether the rule
 * matched.
 */
using System;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    public abstract class CommandBase
    {
        private double _score;

        protected CommandBase(RuleBase rule)
        {
            Rule = rule;
            _score = 0;
            RoundedScore = 0;
        }

        public RuleBase Rule { get; protected set; }

        public double Score
        {
            get { return _score; }
            set
            {
                _score = value;
                // The score is rounded to one decimal on every set. For example, 1.25 becomes 1.2
                // because Math.Round uses banker's rounding by default. Totals are summed from
                // this rounded value.
                RoundedScore = Math.Round(Score, 1);
            }
        }

        public double RoundedScore { get; private set; }

        public string Description { get; set; }

        /// <summary>
        /// The command cache sorts its list by this value, and commands run in that order.
        /// </summary>
        public abstract RulePrecedence Precedence { get; }

        public abstract bool Execute(RuleProcessingContext currentContext);
    }
}
