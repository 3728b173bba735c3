using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvbeDex.Spam.SpamAssassin.ExpressionEvaluator;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
	public class RuleReader
	{
		/// <summary>
		/// These files are dropped from the merged set; local.cf is also read separately after the
		/// merge so its rules replace earlier ones.
		/// </summary>
		private static readonly string[] fileBlacklist = new[]
			{
				"10_misc.cf",
				"20_dnsbl_tests.cf",
				"60_awl.cf",
				"60_whitelist.cf",
				"60_whitelist_dk.cf",
				"60_whitelist_dkim.cf",
				"60_whitelist_spf.cf",
				"60_whitelist_subject.cf",
				"local.cf" // we will add this last so things get overridden properly below
			};

		private static readonly string[] supportedPlugins = new[]
			{ 
				"BodyEval",
				"MIMEEval",
				"HeaderEval",
				"URIEval",
				"ReplaceTags",
				"HTMLEval",
				"RelayEval",
				"MIMEHeader",
				"ImageInfo"
			};

		/// <summary>
		/// Builds one rule set from files in ordinal path order, then cleans and compiles meta
		/// rules before local overrides are applied.
		/// </summary>
		public RuleSet GetRules(string[] files)
		{
			string[] fileNames = files
								.OrderBy(f => f)
								.Where(f => !fileBlacklist.Contains(Path.GetFileName(f)))
								.ToArray();

			RuleSet result = new RuleSet();
			for (int i = 0; i < fileNames.Length; i++)
			{
				var rulesInFile = ReadRulesFromFile(fileNames[i]);
				result.MergeWith(rulesInFile);
			}

			// The order matters: meta rules are reordered and stripped before compiling, so
			// removed rules get no generated type.
			result.FixMetaRuleOrder();
			result.StripScorelessRules();
			result.StripObsoleteMetaRules();
			// GetMetaRuleTypes throws with the compiler's errors when a meta rule doesn't compile.
			result.FillMetaTypes(GetMetaRuleTypes(result.MetaRules));

			// Only the first path ending in local.cf is used; its meta rules are applied after
			// compilation and get no compiled type here.
			string localCf = files.Where(f => f.EndsWithInvariant("local.cf")).FirstOrDefault();
			if (localCf != null)
			{
				RuleSet overridingRules = ReadRulesFromFile(localCf);

				result.OverrideRulesWith(overridingRules);
				result.StripScorelessRules();
			}

			return result;
		}

		private static RuleSet ReadRulesFromFile(string fileNameToRead)
		{
			RuleSet result = new RuleSet();

			using (StreamReader fileReader = File.OpenText(fileNameToRead))
			{
				string currentPluginName = String.Empty;
				bool supportedPluginFound = false;

				while (!fileReader.EndOfStream)
				{
					string line = fileReader.ReadLine();

					// checking for plugins that may be used to implement certain later rules
					if (line.StartsWith("ifplugin"))
					{
						foreach (string pluginName in supportedPlugins)
						{
							if (line.Contains(pluginName))
							{
								currentPluginName = pluginName;
								supportedPluginFound = true;
								break;
							}
						}
					}

					if (line.StartsWith("endif") && supportedPluginFound)
					{
						// then we have found the end of the plugin source block
						// now we can continue adding rules as we normally would
						currentPluginName = string.Empty;
						supportedPluginFound = false;
					}

					// Unsupported blocks are skipped through the next line that starts with
					// "endif"; nested blocks end at the inner endif.
					if (line.StartsWith("ifplugin") && !supportedPluginFound)
					{
						// we aren't implementing unsupported plugins
						string loopBuffer = string.Empty;
						while (!fileReader.EndOfStream && !loopBuffer.StartsWith("endif"))
						{
							loopBuffer = fileReader.ReadLine();
						}
						continue;
					}

					RuleBase currentRule = GetRuleFromLine(line, fileNameToRead, currentPluginName);

					if (currentRule != null && !(currentRule is UnsupportedRule))
					{
						if (currentRule is MetaRule)
							result.MetaRules.Add(currentRule as MetaRule);
						else if (currentRule is ScoreRule)
							result.ScoreRules.Add(currentRule as ScoreRule);
						else if (currentRule is DescribeRule)
							result.DescribeRules.Add(currentRule as DescribeRule);
						else
							result.Rules.Add(currentRule);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns null for comments and blank lines and UnsupportedRule for anything else that is
		/// not recognised.
		/// </summary>
		private static RuleBase GetRuleFromLine(string line, string filename, string pluginName)
		{
			if (line.StartsWith("#") || line.Trim() == string.Empty)
				return null;

			char[] delim = new[] { ' ', '\t' };
			string[] tokens = line.Split(delim, StringSplitOptions.RemoveEmptyEntries);

			// check for default language prefix ( can be modified to work with other languages later
			int offset = 1;
			string primaryToken = tokens[0];
			// "lang xx describe ..." is dropped; otherwise, with a lang prefix, the rule name is
			// the fourth token rather than the second.
			if (primaryToken == "lang")
			{
				// A lang line with fewer than three tokens throws IndexOutOfRangeException here.
				primaryToken = tokens[2];
				if (primaryToken == "describe")
				{
					return new UnsupportedRule();
				}

				offset = 3;
			}

			// A rule must have a name and at least one body token; "score NAME" alone is treated
			// as unsupported.
			if (tokens.Length - 1 < (offset + 1) || tokens.Length - 1 < offset)
			{
				return new UnsupportedRule();
			}

			string ruleName = tokens[offset];

			string[] remainder = new string[tokens.Length - (offset + 1)];
			Array.ConstrainedCopy(tokens, offset + 1, remainder, 0, tokens.Length - (offset + 1));
			string rest = string.Join(" ", remainder);
			switch (primaryToken)
			{
				case "uri":
					return new UriRule(ruleName, rest, filename, line, pluginName);
				case "redirector_pattern":
				case "body":
					return new BodyRule(ruleName, rest, filename, line, pluginName);
				case "header":
					return new HeaderRule(ruleName, rest, filename, line, pluginName);
				case "mimeheader":
					return new MimeHeaderRule(ruleName, rest, filename, line, pluginName);
				case "describe":
					return new DescribeRule(ruleName, rest, filename, line, pluginName);
				case "score":
					return new ScoreRule(ruleName, rest, filename, line, pluginName);
				case "meta":
					// Spaces are removed so the meta expression can be split into operands and
					// pasted into generated code.
					rest = rest.Replace(" ", string.Empty);
					return new MetaRule(ruleName, rest, filename, line, pluginName);
				case "rawbody":
					return new BodyRule(ruleName, rest, filename, line, pluginName);
				case "replace_tag":
				case "replace_inter":
				case "replace_post":
				case "replace_rules":
					return new ReplaceTagRule(ruleName, rest, filename, line, pluginName);
			}

			return new UnsupportedRule();
		}

		/// <summary>
		/// Compiles one class per meta rule into an in-memory assembly and maps class names to
		/// types; throws with the compiler's errors on any compile error.
		/// </summary>
		public static Dictionary<string, Type> GetMetaRuleTypes(List<MetaRule> metaRules)
		{
			CodeCompileUnit cu = new CodeCompileUnit();
			CodeNamespace ns = new CodeNamespace("EvbeDex.SpamAssassin.Rules.RuleParser");
			ns.Imports.Add(new CodeNamespaceImport("System"));
			cu.Namespaces.Add(ns);
			cu.ReferencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);

			foreach (var rule in metaRules)
			{
				AddMetaRuleType(rule, ns);
			}

			CompilerParameters cp = new CompilerParameters();
			cp.ReferencedAssemblies.Add("mscorlib.dll");
			cp.ReferencedAssemblies.Add("System.dll");
			cp.ReferencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);
			cp.GenerateInMemory = true;

			CodeDomProvider provider = System.CodeDom.Compiler.CodeDomProvider.CreateProvider("c#");
			CompilerResults results = provider.CompileAssemblyFromDom(cp, cu);

			if (results.Errors.HasErrors)
			{
				throw new InvalidOperationException("Meta rules did not compile: "
					+ string.Join(" ", results.Errors.Cast<CompilerError>().Select(e => e.ErrorText).ToArray()));
			}

			Dictionary<string, Type> result = new Dictionary<string, Type>();
			Type[] types = results.CompiledAssembly.GetTypes();
			// Duplicate meta rule names give duplicate class names, which fail compilation before
			// this point.
			foreach (Type type in types)
				result.Add(type.Name, type);

			return result;
		}

		/// <summary>
		/// Makes proper adjustments to meta rule class and namespace so it will compile properly at run-time.
		/// </summary>
		/// <param name="rule">Meta rule to modify</param>
		/// <param name="codeNamespace">Code namespace to which we will append our meta rule classes</param>
		internal static void AddMetaRuleType(MetaRule rule, CodeNamespace codeNamespace)
		{
			List<string> metaOperands = rule.GetMetaOperands();
			var type = new CodeTypeDeclaration(rule.RuleName);
			type.BaseTypes.Add(typeof(MetaRuleExecutionBase));

			codeNamespace.Types.Add(type);

			var executeMethod = new CodeMemberMethod
				{
					Name = "Execute",
					ReturnType = new CodeTypeReference(typeof(int)),
				};

			// The expression runs on MetaValue locals that shadow the int fields, so comparisons,
			// sums and logic mix as they do in SpamAssassin.
			foreach (var operand in metaOperands.Distinct())
				executeMethod.Statements.Add(new CodeSnippetStatement(typeof(MetaValue).FullName + " " + operand + " = this." + operand + ";"));
			executeMethod.Statements.Add(new CodeSnippetStatement("return (int)(" + typeof(MetaValue).FullName + ")(" + rule.Rule + ");"));
			executeMethod.Attributes = MemberAttributes.Override | MemberAttributes.Public;

			List<string> addedMembers = new List<string>();
			foreach (var @operator in metaOperands)
			{
				if (addedMembers.Contains(@operator))
					continue;

				// Each distinct operand becomes a public int field, set before Execute is called;
				// the operand must be a valid C# identifier.
				var field = new CodeMemberField(typeof(int), @operator) { Attributes = MemberAttributes.Public };
				type.Members.Add(field);
				addedMembers.Add(@operator);
			}

			type.Members.Add(executeMethod);
			type.TypeAttributes = TypeAttributes.Public;
		}

	}
}
