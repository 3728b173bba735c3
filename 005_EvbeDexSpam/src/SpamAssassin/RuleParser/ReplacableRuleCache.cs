using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
	/// <summary>
	/// Cache of Replacable rules
	/// </summary>
	public static class ReplacableRuleCache
	{
		/// <summary>
		/// Gets a collection of rules
		/// </summary>
		public static Dictionary<string, ReplaceTag> ReplacableRules
		{
			get { return replacableRules; }
		}

		private static readonly Dictionary<string, ReplaceTag> replacableRules;
		private static readonly Dictionary<string, ReplaceInter> interRules;
		private static readonly Dictionary<string, ReplacePost> postRules;

		static ReplacableRuleCache()
		{
			replacableRules = new Dictionary<string, ReplaceTag>();
			interRules = new Dictionary<string, ReplaceInter>();
			postRules = new Dictionary<string, ReplacePost>();
		}

		/// <summary>
		/// Adds a new rule to the cache.
		/// </summary>
		/// <param name="rawRule">Raw rule</param>
		/// <param name="context">Current rule context</param>
		public static void AddRule(string rawRule, RuleProcessingContext context)
		{
			// Groups 2 and 3 are optional, so a line with no name or body yields empty strings
			// rather than failing; an empty name still becomes a key.
			Regex regex = new Regex(@"(replace_tag|replace_inter|replace_post|replace_rules)\s+(\w+)?\s?(.*)?");

			Match match = regex.Match(rawRule);
			// A line that does not match gives an empty kind, which falls through the switch and
			// adds nothing.
			string ruleKind = match.Groups[1].Value;
			string ruleName = match.Groups[2].Value;
			// Rule files align their columns with runs of spaces, which are not part of the body.
			string ruleDescription = match.Groups[3].Value.Trim();

			switch (ruleKind)
			{
				// The first definition of a name wins; later lines with the same name are ignored,
				// so load order decides which body is kept.
				case "replace_tag":
					if (!replacableRules.ContainsKey(ruleName))
						replacableRules.Add(ruleName, new ReplaceTag(ruleName, ruleDescription));
					break;

				case "replace_inter":
					if (!interRules.ContainsKey(ruleName))
						interRules.Add(ruleName, new ReplaceInter(ruleName, ruleDescription));
					break;

				case "replace_post":
					if (!postRules.ContainsKey(ruleName))
						postRules.Add(ruleName, new ReplacePost(ruleName, ruleDescription));
					break;

				// replace_rules lines are accepted but store nothing here.
				case "replace_rules":
					break;
			}
		}

		/// <summary>
		/// Executes replacement process
		/// </summary>
		/// <param name="inputRule">Rule which may contain a replace tag</param>
		/// <returns>Processed rule</returns>
		public static string ProcessReplacement(string inputRule)
		{
			// Captures the text between each '<' and the next '>', e.g. "A<post P>B" yields "post
			// P".
			MatchCollection matches = Regex.Matches(inputRule, @"(?<=<).*?(?=>)");

			StringBuilder result = new StringBuilder();
			List<ReplacePost> postList = new List<ReplacePost>();
			List<ReplaceInter> interList = new List<ReplaceInter>();
			int totalReplaceTag = matches.Count;
			int replacementCount = 1;
			int loop = 0;

			foreach (Match match in matches)
			{
				if (match.Value.StartsWith("post"))
				{
					// Takes everything after the first space, so "post P" gives the name "P".
					string replaceTagName = match.Value.Substring(match.Value.IndexOf(" ") + 1, (match.Value.Length - match.Value.IndexOf(" ")) - 1);
					if (postRules.ContainsKey(replaceTagName))
					{
						postList.Add(new ReplacePost(replaceTagName, postRules[replaceTagName].Rule));
					}

					// Only plain tags stay in this count, so inter bodies go between plain tags
					// and not after the last one.
					totalReplaceTag--; // must be done in order to delineate between inter and normal rules
				}

				else if (match.Value.StartsWith("inter"))
				{
					string replaceTagName = match.Value.Substring(match.Value.IndexOf(" ") + 1, (match.Value.Length - match.Value.IndexOf(" ")) - 1);
					if (interRules.ContainsKey(replaceTagName))
					{
						interList.Add(new ReplaceInter(replaceTagName, interRules[replaceTagName].Rule));
					}

					totalReplaceTag--; // must be done in order to delineate between inter and normal rules
				}
			}

			// parse and build rule string
			for (int i = 0; i < inputRule.Length; i++)
			{
				// Copies literal text up to the next '<'.
				while ((i < inputRule.Length) && (inputRule[i] != '<'))
				{
					result.Append(inputRule[i]);
					loop++;
					i++;
				}

				// Skips whole "<post ...>" and "<inter ...>" tags; their bodies are emitted beside
				// the plain tags instead of where they appear.
				while ((i < inputRule.Length) && inputRule[i] == '<' && (inputRule.Substring(i + 1).StartsWith("post") || inputRule.Substring(i + 1).StartsWith("inter")))
				{
					while (inputRule[i] != '>')
					{
						i++;
					}

					i++; // to get next char, and next char could be end of line or another replace tag
				}

				while ((i < inputRule.Length) && (inputRule[i] != '<'))
				{
					result.Append(inputRule[i]);
					loop++;
					i++;
				}

				// Literal text may stand before another post or inter tag: go round again to skip it.
				if ((i < inputRule.Length) && (inputRule.Substring(i + 1).StartsWith("post") || inputRule.Substring(i + 1).StartsWith("inter")))
				{
					i--;
					continue;
				}

				StringBuilder replaceTagToProcess = new StringBuilder();
				// Collects the plain tag name between '<' and '>' without the brackets.
				for (int j = i; j < inputRule.Length && inputRule[j] != '>'; j++)
				{
					if (inputRule[j] != '<' && inputRule[j] != '>')
					{
						replaceTagToProcess.Append(inputRule[j]);
					}
					loop++;
				}

				if (i < inputRule.Length)
				{
					// Together with the loop's own increment this lands just past the closing '>'.
					i += (replaceTagToProcess.Length + 1); // to move beyond the replace tag name

					// The indexer throws KeyNotFoundException when a plain tag has no replace_tag
					// definition.
					string replaceTagRule = replacableRules[replaceTagToProcess.ToString()].Rule;
					result.Append(replaceTagRule);
					loop += replaceTagRule.Length;

					// Every post body follows every plain tag replacement, in the order the post
					// tags appeared.
					foreach (ReplacePost post in postList)
					{
						result.Append(post.Rule);
						loop += replaceTagRule.Length;
					}

					// With three plain tags, inter bodies follow the first and second only:
					// replacementCount 1 and 2 are below 3.
					if (replacementCount >= 1 && replacementCount < totalReplaceTag)
					{
						foreach (ReplaceInter inter in interList)
						{
							result.Append(inter.Rule);
							loop += replaceTagRule.Length;
						}
					}

					replacementCount++; // to know how many replace rules have been appended
				}
			}

			return result.ToString();
		}
	}

	/// <summary>
	/// >
	/// 	Represents replacement rule tag
	/// </summary>
	public class ReplaceTag
	{
		/// <summary>
		/// Gets or sets the Rule name
		/// </summary>
		public string RuleName { get; set; }
		/// <summary>
		/// Gets or sets the Rule
		/// </summary>
		public string Rule { get; set; }

		/// <summary>
		/// Creates a new ReplaceTag with the specified name and rule.
		/// </summary>
		/// <param name="ruleName">Rule name</param>
		/// <param name="rule">Rule</param>
		public ReplaceTag(string ruleName, string rule)
		{
			RuleName = ruleName;
			Rule = rule;
		}
	}

	/// <summary>
	/// Represents replacement rule tag;
	///		The rest of the message that follows it will be inserted in pace of the
	///		replace_tag in all the inter statements that follow the next appearance
	///		of the tag in a rule expression 
	/// </summary>
	public class ReplaceInter : ReplaceTag
	{
		/// <summary>
		/// Creates a new ReplaceInter with the specified name and rule.
		/// </summary>
		/// <param name="ruleName">Rule name</param>
		/// <param name="rule">Rule</param>
		public ReplaceInter(string ruleName, string rule)
			: base(ruleName, rule)
		{
		}
	}

	/// <summary>
	/// Represents a replacement rule tag;
	///		The rest of the message that follows it will be inserted in place of the replace_tag
	///		in all post statements that follow the next appearance of the tag in a rule expression
	/// </summary>
	public class ReplacePost : ReplaceTag
	{
		/// <summary>
		/// Creates a new ReplacePost with the specified name and rule.
		/// </summary>
		/// <param name="ruleName">Rule name</param>
		/// <param name="rule">Rule</param>
		public ReplacePost(string ruleName, string rule)
			: base(ruleName, rule)
		{
		}
	}
}
