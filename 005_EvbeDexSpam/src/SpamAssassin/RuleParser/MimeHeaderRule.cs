/*
 * Builds a MIME header command from text of the form "Name =~ /pattern/", where an optional ":raw"
 * suffix on the name selects undecoded values.
 */
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;

namespace EvbeDex.Spam.SpamAssassin.RuleParser
{
    /// <summary>
    /// MIME header rule; only the "=~" form is handled, any other is unsupported.
    /// </summary>
    public class MimeHeaderRule : RuleBase
    { 
        public MimeHeaderRule(string ruleName, string rule, string sourceFilename, string rawRule, string pluginName)
            : base(ruleName, rule, sourceFilename, rawRule, pluginName)
        {
        }

        public override CommandBase GetCommand()
        {
            // Empty entries are removed, so a rule that begins with "=~" also gives fewer than two
            // chunks.
            string[] mainChunks = Rule.Split(new[] {"=~"}, System.StringSplitOptions.RemoveEmptyEntries);
            // Without "=~" (a "!~" test, say) there is no pattern to take.
            if (mainChunks.Length < 2)
                return new UnsupportedCommand(this);
            string fieldToValue = mainChunks[0].Trim();
            bool isRaw = false;
            // IndexOf > 0 requires a name before the colon. "Content-Type:raw" gives name
            // Content-Type in raw mode; any other suffix is dropped and leaves raw off.
            if (fieldToValue.IndexOf(":") > 0)
            {
                var headerValueToCheckParts = fieldToValue.Split(':');
                fieldToValue = headerValueToCheckParts[0];
                isRaw = headerValueToCheckParts[1] == "raw";
            }

            string perlRegex = mainChunks[1].Trim();
            // The Perl pattern is converted to a .NET regex, whose text and options are passed to
            // the command.
            var regexFromPerl = RegexConverter.ConvertFromPerl(perlRegex);

            var mimeHeaderCommand = new MimeHeaderCommand(isRaw, fieldToValue, regexFromPerl.ToString(), regexFromPerl.Options, this);

            return mimeHeaderCommand;
        }
    }
}
