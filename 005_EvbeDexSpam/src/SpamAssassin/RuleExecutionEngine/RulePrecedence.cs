namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine
{
    /// <summary>
    /// Enumeration of precedence of the rule evaluation.  If a rule has 
    /// precedence, we evaluate it in the order given by the enumeration.
    /// </summary>
    public enum RulePrecedence
    {
         /// <summary>
         /// Evaluation follows declaration order, so Meta comes after the rules it combines.
         /// Reordering these members changes evaluation order.
         /// </summary>
         BodyRegex,
         HeaderRegex,
         BodyEval,
         HeaderEval,
         UriRule,
         MimeHeader,
         HeaderExists,
         Meta,
         None
    }
}
