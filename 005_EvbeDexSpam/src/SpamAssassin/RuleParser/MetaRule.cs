using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    /// <summary>
    /// Combines other rules through the operands of an expression; MetaType chooses the command
    /// implementation.
    /// </summary>
    public class MetaRule : RuleBase
    {
        #region Constructors and Destructor
        public MetaRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
            : base(ruleName, rule, sourceFilename, rawRule, pluginName)
        {
            
        }
        #endregion

        #region Public Properties
        public Type MetaType { get; set; }
        #endregion

        #region Public Methods
        public override CommandBase GetCommand()
        {
            // Without a MetaType the rule cannot be run, so it becomes a command that never
            // matches.
            if (MetaType == null)
            {
                return new UnsupportedCommand(this);
            }
            // Trim off all comments
            if (Rule.IndexOf("#") >= 0)
            {
                // Everything from the first '#' on is dropped and the rule text is overwritten, so
                // later calls see the stripped rule.
                Rule = Rule.Substring(0, Rule.IndexOf("#")).Trim();
            }

            var metaOperands = GetMetaOperands();
            return new MetaCommand(metaOperands, MetaType, this);
        }
        #endregion
        
        #region Private member accessors
        /// <summary>
        /// As documented here (http://spamassassin.apache.org/full/3.1.x/doc/Mail_SpamAssassin_Conf.html), the supported
        /// operands are anything containing alphanumerics (underscore is allowed too).  In addition, for ease of testing,
        /// we'll parse out all parts of the rule statement that are not supported, returning only the operands.
        /// </summary>
        /// <returns>All of the matches (Booleans or other Meta rules) in the system.</returns>
        public List<string> GetMetaOperands()
        {
            // Each match is an identifier not preceded by a comparison operator. In "A && B > 3"
            // only A and B are returned; the 3 after '>' is skipped.
            MatchCollection match = GetAllMatches(Rule);
            List<string> toReturn = new List<string>();
            foreach(Match m in match)
            {
                toReturn.Add(m.Value.Trim());
            }
            return toReturn;
        }

        /// <summary>
        /// Returns all of the operands for the Meta rule set.
        /// </summary>
        /// <param name="rule">The rule to test.</param>
        /// <returns>All of the raw matches in the system.</returns>
        private static MatchCollection GetAllMatches(string rule)
        {
            // We need to make sure there are no leading rule matches (hence the (?<!....) clause.
            // We need to make sure there are no == ( == ) != > >= < <= type operators preceeding the match.
            //
            // We need to allow for an optional whitespace prior to the actual rule (our grouping).
            // We're not interested in capturing this group, so we indicate (?:... to not capture this.
            //
            // We can then capture a rule name: Aa-Zz or _ first, then Aa-Zz, 0-9 or _; numbers are
            // not operands.
            //
            // Finally, we need to indicate the optional whitespace after the text (hence the space unless
            // we get an == or != which isn't possible as we've already got an initial matching rule.
            //
            // Finally, we need to apply a + lookahead to indicate we should look for a (*+-/&&|| suffix, and
            // not kill it here... so we use a special form of non-capturing (?=... so that we only use
            // the lookahead in the regex engine but don't put in the capturing group inside our match
            // collection.
            return Regex.Matches(rule, @"(?<!(?:<=|=|>=|!=|>|<)\s*)(?:\s?)" +
                                                    @"(?:[a-zA-Z_][a-zA-Z0-9_]*)" +
                                                    @"(?:\s*)(?=\+|\-|\/|\*|&&|\|\||>|<|\)|\()?");
        }
        #endregion
    }
}
