/*
 * Collects parsed rules in four lists (plain, meta, score and describe rules) and reshapes them in
 * place. Sets read from several files are merged with MergeWith, then meta rules are reordered so
 * that a meta rule follows the meta rules it names, scoreless and obsolete rules are stripped, and
 * compiled types are attached by rule name. OverrideRulesWith then swaps in same-named rules from
 * another set and appends new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
	public class RuleSet
	{
		private readonly List<RuleBase> rules;
		private List<MetaRule> metaRules;
		private readonly List<ScoreRule> scoreRules;
		private readonly List<DescribeRule> describeRules;

		public RuleSet()
		{
			rules = new List<RuleBase>();
			metaRules = new List<MetaRule>();
			scoreRules = new List<ScoreRule>();
			describeRules = new List<DescribeRule>();
		}

		public List<RuleBase> Rules { get { return rules; } }
		public List<MetaRule> MetaRules { get { return metaRules; } }
		public List<ScoreRule> ScoreRules { get { return scoreRules; } }
		public List<DescribeRule> DescribeRules { get { return describeRules; } }

		public void MergeWith(RuleSet src)
		{
			rules.AddRange(src.rules);
			metaRules.AddRange(src.metaRules);
			scoreRules.AddRange(src.scoreRules);
			describeRules.AddRange(src.describeRules);
		}

		//rearrange so that we evaluate meta rules depeneding on other meta rules before any meta rule that depends on it
		public void FixMetaRuleOrder()
		{
			List<MetaRule> newOrderedMetaRules = new List<MetaRule>();

			foreach (var metaRule in metaRules)
				PlaceAfterItsOperands(metaRule, newOrderedMetaRules, new HashSet<MetaRule>());

			// The field is reassigned rather than refilled, so a list fetched through MetaRules
			// before this call still holds the old order.
			metaRules = newOrderedMetaRules;
		}

		// Places the meta rules that a meta rule names first, then the rule itself; a rule already
		// on the way (a loop) is not placed again.
		private void PlaceAfterItsOperands(MetaRule metaRule, List<MetaRule> ordered, HashSet<MetaRule> onTheWay)
		{
			// A rule already placed is skipped, and onTheWay, fresh for each top-level rule, stops
			// loops: with A naming B and B naming A, A is added once. For A naming B and C, and B
			// naming C, the order is C, B, A.
			if (ordered.Contains(metaRule) || !onTheWay.Add(metaRule))
				return;
			// Operands naming plain rules match no meta rule and add nothing.
			foreach (string operand in metaRule.GetMetaOperands())
				foreach (var dependency in metaRules.Where(m => m.RuleName == operand))
					PlaceAfterItsOperands(dependency, ordered, onTheWay);
			ordered.Add(metaRule);
		}

		public void StripScorelessRules()
		{
			foreach (var scoreRule in scoreRules)
			{
				double score = scoreRule.GetScore();
				// Only an exact score of 0 strips a rule; only the first rule with that name is
				// looked at, and a plain rule stays if any meta rule names it.
				if (score == 0)
				{
					//then we can remove the rule, or at least any association to it
					var ruleToRemove = rules.Where(r => r.RuleName == scoreRule.RuleName).FirstOrDefault();
					if (ruleToRemove != null)
					{
						if (!MetaRules.Any(m => m.GetMetaOperands().Contains(ruleToRemove.RuleName)))
						{
							//only remove the rule if it is no longer referenced by a meta rule afterwards
							rules.Remove(ruleToRemove);
						}

					}

					// A scoreless meta rule is removed even if other meta rules name it.
					var metaRuleToRemove = metaRules.Where(r => r.RuleName == scoreRule.RuleName).FirstOrDefault();
					if (metaRuleToRemove != null)
						metaRules.Remove(metaRuleToRemove);
				}
			}
		}

		/// <summary>
		/// A same-named rule takes the place of the first match, keeping its position; unmatched
		/// rules are appended after each loop, in the order they came.
		/// </summary>
		public void OverrideRulesWith(RuleSet set)
		{
			List<RuleBase> newRules = new List<RuleBase>();

			foreach (var overridingRule in set.rules)
			{
				var rule = rules.Where(r => r.RuleName == overridingRule.RuleName).FirstOrDefault();
				if (rule == null)
				{
					newRules.Add(overridingRule);
					continue;
				}

				int indx = rules.IndexOf(rule);
				rules[indx] = overridingRule;
			}

			rules.AddRange(newRules);

			List<ScoreRule> newScoreRules = new List<ScoreRule>();

			foreach (var overridingRule in set.ScoreRules)
			{
				var rule = scoreRules.Where(r => r.RuleName == overridingRule.RuleName).FirstOrDefault();
				if (rule == null)
				{
					newScoreRules.Add(overridingRule);
					continue;
				}

				int indx = scoreRules.IndexOf(rule);
				scoreRules[indx] = overridingRule;
			}

			scoreRules.AddRange(newScoreRules);

			List<MetaRule> newMetaRules = new List<MetaRule>();
			foreach (var overridingRule in set.metaRules)
			{
				var rule = metaRules.Where(r => r.RuleName == overridingRule.RuleName).FirstOrDefault();
				if (rule == null)
				{
					newMetaRules.Add(overridingRule);
					continue;
				}

				int indx = metaRules.IndexOf(rule);
				metaRules[indx] = overridingRule;
			}

			metaRules.AddRange(newMetaRules);

			List<DescribeRule> newDescribeRules = new List<DescribeRule>();

			foreach (DescribeRule overridingRule in set.describeRules)
			{
				var rule = describeRules.Where(r => r.RuleName == overridingRule.RuleName).FirstOrDefault();
				if (rule == null)
				{
					newDescribeRules.Add(overridingRule);
					continue;
				}

				int indx = describeRules.IndexOf(rule);
				describeRules[indx] = overridingRule;
			}

			describeRules.AddRange(newDescribeRules);
		}

		public void StripObsoleteMetaRules()
		{
			metaRules.RemoveAll(r =>
				{
					List<string> operands = r.GetMetaOperands();
					// A rule body of "(0)" or "((0))" trims to "0" and is removed.
					if (operands.Any(o => o.EqualsInvariant("obsolete"))
						|| r.Rule.Trim(new[] {'(', ')'}) == "0")
						return true;

					return false;
				});
		}

		public void FillMetaTypes(Dictionary<string, Type> metaTypes)
		{
			foreach (var metaType in metaTypes)
			{
				// Type names are matched to rule names; only the first meta rule with that name
				// gets the type.
				MetaRule rule = metaRules.FirstOrDefault(m => m.RuleName == metaType.Key);
				// A compiled type with no meta rule left is passed over.
				if (rule == null)
					continue;
				rule.MetaType = metaType.Value;
			}
		}
	}
}
