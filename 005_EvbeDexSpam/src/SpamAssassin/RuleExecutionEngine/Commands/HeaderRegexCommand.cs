/*
 * Tests one header of a message against a regular expression. It supports negation, a fallback
 * value for a missing or empty header, and a subfield selector such as addr, name or raw. When the
 * target is ALL, Execute matches the whole raw header block. Otherwise GetHeaderValue finds the
 * named field, reports whether it exists and returns the text to test. An existing non-empty value
 * is matched directly, while a missing header is judged by matching the if-unset fallback text
 * instead. Negation turns a failed match into a hit, and every path that does not return true ends
 * in false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvbeDex.ZallaLio.Mime;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    public class HeaderRegexCommand : CommandBase
    {
        private readonly string _headerValueToCheck;
        private readonly bool _isNegated;
        private readonly bool _checkAll;
        private readonly bool _conditionalMatch;
        private readonly string _conditional;
        private readonly string _subcheck;
        private readonly Regex _regex;

        public HeaderRegexCommand(string headerValueToCheck, bool isNegated, bool conditionalMatch, string conditional, string subcheck, string regexPattern, RegexOptions baseOptions, RuleBase rule) : base(rule)
        {
            _headerValueToCheck = headerValueToCheck;
            _isNegated = isNegated;
            // A target of ALL switches Execute to matching the whole raw header text.
            _checkAll = headerValueToCheck.EqualsInvariant("ALL");
            _conditionalMatch = conditionalMatch;
            _conditional = conditional;
            _subcheck = subcheck;
            // The regex is built once per command and reused for every message.
            _regex = new Regex(regexPattern, baseOptions);
        }

        public override RulePrecedence Precedence { get { return RulePrecedence.HeaderRegex; } }

        public override bool Execute(RuleProcessingContext currentContext)
        {
            if (_checkAll)
            {
                // ALL ignores negation and the fallback: any match anywhere in the raw header
                // block is a hit.
                return _regex.Match(currentContext.Message.RawHeaderText).Success;
            }

            // Force initialize headers
            var temp = currentContext.Message.Header;

            bool found;
            // found becomes true as soon as a field with that name exists, even when the returned
            // value is empty.
            string valueToCheck = GetHeaderValue(currentContext, _headerValueToCheck, _subcheck, out found);

            if (found) //Existing header, not conditional
            {
                // An empty value with an if-unset clause is handled here. UNSET makes the rule
                // never fire. Any other non-empty fallback replaces the empty value for matching.
                if (string.IsNullOrEmpty(valueToCheck) && _conditionalMatch)
                {
                    if (_conditional.EqualsInvariant("UNSET"))
                        return false;

                    if (string.IsNullOrEmpty(valueToCheck) && _conditional != string.Empty)
                    {
                        valueToCheck = _conditional;
                    }
                }

                // A value that is still empty skips matching. Because found is true, the fallback
                // block below does not run, so the result is false.
                if (!string.IsNullOrEmpty(valueToCheck))
                {
                    if (!_isNegated)
                    {
                        if (_regex.Match(valueToCheck).Success)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // For a negated rule, a value the pattern does not match counts as a hit.
                        if (!_regex.Match(valueToCheck).Success)
                        {
                            return true;
                        }
                    }
                }
            }

            // For a missing header with an if-unset clause, the fallback text itself is tested.
            // For example, "[if-unset: foo]" with /foo/ fires, while the same clause with !~ does
            // not.
            if (_conditionalMatch && !found)
            {
                if (!_isNegated)
                {
                    if (_regex.Match(_conditional).Success)
                    {
                        return true;
                    }
                }
                else
                {
                    if (!_regex.Match(_conditional).Success)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the fields in order and handles the first one whose name matches
        /// case-insensitively. For From it returns the parsed address or friendly name according to
        /// subcheck, or the field value otherwise. Subject and the raw subcheck return the field's
        /// own text. Any other header resolves through the header field map to the first recorded
        /// field index. When no field matches, it returns an empty string with found false.
        /// </summary>
        private static string GetHeaderValue(RuleProcessingContext context, string headerFieldName, string subcheck, out bool found)
        {
            foreach (RFC2822HeaderField field in context.Message.Header.Fields)
            {
                if (field.Name.ToLowerInvariant() != headerFieldName.ToLowerInvariant())
                    continue;

                found = true;

                // This is an exact, case-sensitive comparison, so a rule naming FROM takes the
                // generic path below.
                if (headerFieldName == "From")
                {
                    var fromValue = context.Message.FromAddress;
                    // A message without a parsed sender yields an empty string even though found
                    // is already true.
                    return fromValue == null ? string.Empty : subcheck == "addr" ? fromValue.Address : subcheck == "name" ? fromValue.FriendlyName ?? string.Empty : field.Value;
                }

                if (headerFieldName == "Subject" || subcheck == "raw")
                {
                    return field.Value;
                }

                List<int> headerIndexes;
                if (!context.Message.HeaderFieldMap.TryGetValue(headerFieldName.ToLowerInvariant(), out headerIndexes))
                {
                    return string.Empty;
                }

                // The indexes point into Header.Fields, which counts from 0; an empty list means
                // no value.
                if (headerIndexes.Count == 0)
                {
                    return string.Empty;
                }
                // Only the first occurrence is tested when a header appears several times.
                var headerIndex = headerIndexes[0];

                RFC2822HeaderField valueObj = context.Message.Header.Fields[headerIndex];
                if (valueObj != null)
                {
                    return valueObj.Value ?? string.Empty;
                }
            }

            found = false;
            return string.Empty;
        }

        /// <summary>
        /// Maps MESSAGEID to Message-ID and returns every other name unchanged.
        /// </summary>
        private string ConvertInvalidHeaderValueToCheck(string headerValueToCheck)
        {
            switch (headerValueToCheck)
            {
                case "MESSAGEID":
                    return "Message-ID";
            }
            return headerValueToCheck;
        }
    }
}
