/*
 * Evaluates a meta rule by filling the fields of a MetaRuleExecutionBase type with the results of
 * other rules. The constructor resolves, once, a public field on that type for each operand name.
 * Execute creates a fresh instance and sets each field to 1 if the named rule has already matched
 * in this run, or 0 otherwise. The rule fires when the instance's Execute returns a positive
 * number. Because operands are read from the results so far, meta commands only see rules that ran
 * before them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EvbeDex.Spam.SpamAssassin.ExpressionEvaluator;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    public class MetaCommand : CommandBase
    {
        private readonly List<string> _operands;
        private readonly Type _metaRuleInstanceType;
        private readonly Dictionary<string, FieldInfo> _metaRuleFields;

        public MetaCommand(List<string> operands, Type metaRuleInstanceType, RuleBase rule)
            : base(rule)
        {
            _operands = operands;
            _metaRuleInstanceType = metaRuleInstanceType;
            _metaRuleFields = new Dictionary<string, FieldInfo>(operands.Count);

            foreach (var operand in operands)
            {
                // Operands with no matching public field are left out of the map.
                var field = _metaRuleInstanceType.GetField(operand);
                if (field != null)
                {
                    _metaRuleFields[operand] = field;
                }
            }
        }

        public override RulePrecedence Precedence { get { return RulePrecedence.Meta; } }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            try
            {
                // A new instance on every call, so field values set for one message are not
                // carried into the next.
                var executor = (MetaRuleExecutionBase) Activator.CreateInstance(_metaRuleInstanceType);
                foreach (var operand in _operands)
                {
                    // A rule that has not run yet, or did not match, counts as 0.
                    bool check = currentContext.CurrentResults.ContainsKey(operand) ? currentContext.CurrentResults[operand] : false;
                    int checkValue = 0;

                    if (check)
                        checkValue = 1;

                    // An operand left out in the constructor raises KeyNotFoundException here, and
                    // the catch below turns it into a false result.
                    _metaRuleFields[operand].SetValue(executor, checkValue);
                }

                int returnVal = executor.Execute();

                // Any positive return counts as a match; zero or a negative value does not.
                if (returnVal > 0)
                {
                    return true;
                }

                return (false);
            }
            catch
            {
            }
            return (false);
        }
    }
}
