/*
 * Common state for a parsed rule: its name, the rule body, the full raw line, the source file and
 * the defining plugin. Each subclass turns that state into a command through GetCommand.
 */
using System;
using System.IO;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    public abstract class RuleBase
    {
        private readonly string sourceFilename;
        private readonly string pluginName;

        /// <summary>
        /// Used by UnsupportedRule; every field is left unset.
        /// </summary>
        protected RuleBase()
        {
        }

        protected RuleBase(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
        {
            this.sourceFilename = sourceFilename;
            this.pluginName = pluginName;
            RuleName = ruleName;
            Rule = rule;
            RawRule = rawRule;
        }

        public string SourceFilename
        {
            get { return sourceFilename; }
        }

        public string RuleName { set; get; }

        public string Rule { set; get; }

        public string RawRule { set; get; }

        public bool IsReplaceable
        {
            // True only for rules from the ReplaceTags plugin; the header and body parsers then
            // run tag replacement on the pattern.
            get { return pluginName.EqualsInvariant("ReplaceTags"); }
        }

        public string PluginName
        {
            get { return pluginName; }
        }

        public override string ToString()
        {
            // Gives the file name without its directory, then the rule name, for example "rules.cf
            // - MY_RULE".
            return string.Format("{0} - {1}", Path.GetFileName(sourceFilename), RuleName);
        }

        public abstract CommandBase GetCommand();
    }
}
