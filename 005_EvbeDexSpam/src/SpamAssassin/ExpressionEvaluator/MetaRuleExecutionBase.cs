namespace EvbeDex.Spam.SpamAssassin.ExpressionEvaluator
{
	/// <summary>
	/// A compiled meta-rule expression that yields an integer result.
	/// </summary>
	public abstract class MetaRuleExecutionBase
	{
		public abstract int Execute();
	}
}
