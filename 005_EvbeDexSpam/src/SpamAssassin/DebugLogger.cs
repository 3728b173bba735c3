/*
 * Appends diagnostics to two text files in the application's base directory: unsupported.log for
 * rules the engine can't run, and error.log for exceptions. Every method locks on the DebugLogger
 * type, so appends and the delete in Clear don't interleave within this process. Clear removes
 * only unsupported.log and leaves error.log in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvbeDex.Spam.SpamAssassin
{
    public class DebugLogger
    {
        /// <summary>
        /// FileMode.Append creates the file if it is missing and opens it even for a listed rule.
        /// Only unlisted rules are written, and the same rule is written again on every call.
        /// </summary>
        public static void LogUnsupportedRule(string rule, RuleProcessingContext context)
        {
            lock (typeof(DebugLogger))
            {
                using (FileStream outStream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unsupported.log"), FileMode.Append))
                {
                    using (StreamWriter outWriter = new StreamWriter(outStream))
                        if (!knownUnsupportedRules.Contains(rule))
                            outWriter.WriteLine(rule);
                }
            }
        }

        /// <summary>
        /// Matching against this list is exact string equality, so the same rule with different
        /// spacing or arguments is still logged.
        /// </summary>
        public readonly static List<string> knownUnsupportedRules = new List<string>
        {
            "eval:check_for_faraway_charset()",
            "eval:check_for_faraway_charset_in_headers()",
            "eval:check_uri_truncated()",
            "eval:html_charset_faraway()",
            "eval:check_all_trusted()",
            "eval:check_for_forged_received_trail()",
            "eval:check_for_no_rdns_dotcom_helo()",
            "eval:image_to_text_ratio('all', '0.000', '0.015')",
            "eval:image_to_text_ratio('all', '0.000', '0.008')",
            "eval:image_count('gif','1','1')",
            "eval:image_count('gif','2')",
            "eval:image_count('png','1','1')",
            "eval:image_count('png','2')",
            "eval:pixel_coverage('gif','180000','475000')",
            "eval:pixel_coverage('png','180000','475000')"
        };

        public static void Clear()
        {
            lock (typeof(DebugLogger))
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unsupported.log");
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// Writes the exception's full ToString text, which includes the message and stack trace,
        /// on its own line.
        /// </summary>
        public static void LogError(Exception exception)
        {
            lock (typeof(DebugLogger))
            {
                using (FileStream outStream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"), FileMode.Append))
                {
                    using (StreamWriter outWriter = new StreamWriter(outStream))
                        outWriter.WriteLine(exception.ToString());
                }
            }
        }
    }
}
