/*
 * Holds a check's score, threshold and failed rule contexts, starting at zero and an empty list.
 */
using System;
using System.Collections.Generic;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
	public class SpamAssassinResult
	{
		public List<RuleProcessingContext> FailedRules { get; set; }
		public Double Score { get; set; }
		public Double Threshold { get; set; }

		public SpamAssassinResult()
		{
			Score = 0;
			Threshold = 0;
			FailedRules = new List<RuleProcessingContext>();
		}
	}
}
