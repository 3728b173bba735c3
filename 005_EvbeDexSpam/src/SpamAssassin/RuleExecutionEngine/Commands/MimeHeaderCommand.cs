/*
 * Tests a named header across every MIME part of a message. It walks the parts in linear order and
 * returns on the first field that matches, comparing field names case-insensitively. In raw mode
 * the undecoded value is tried first. Every field with that name is also tested in decoded form,
 * with whitespace collapsed.
 */
using System.Text.RegularExpressions;
using EvbeDex.ZallaLio.Mime;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    public class MimeHeaderCommand : CommandBase
    {
        private readonly bool _isRaw;
        private readonly string _headerValueToCheck;
        private readonly Regex _regex;

        public MimeHeaderCommand(bool isRaw, string headerValueToCheck, string regex, RegexOptions baseOptions, RuleBase rule)
            : base(rule)
        {
            _isRaw = isRaw;
            _headerValueToCheck = headerValueToCheck;
            _regex = new Regex(regex, baseOptions);
        }

        public override RulePrecedence Precedence { get { return RulePrecedence.MimeHeader; } }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            var allParts = currentContext.Message.LinearParts;
            foreach (MimePart part in allParts)
            {
                foreach (MimeHeaderField field in part.Header.Fields)
                {
                    if (!field.Name.ToLowerInvariant().Equals(_headerValueToCheck.ToLowerInvariant()))
                        continue;

                    // A raw miss is not final: the decoded text is still tried below.
                    if (_isRaw && _regex.Match(field.Value).Success)
                    {
                        return true;
                    }

                    // Each run of whitespace becomes one space, so a folded value such as "a\r\n
                    // b" is matched as "a b".
                    string headerValueToMatch = Regex.Replace(field.DecodedValue, "\\s+", " ");
                    headerValueToMatch = headerValueToMatch.Replace("\r\n", "");
                    if (_regex.Match(headerValueToMatch).Success)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
