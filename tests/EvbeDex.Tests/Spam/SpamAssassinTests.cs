/*
 * Checks the rule pipeline from rule files to a spam score. RuleReader parses the .cf files under
 * Spam/Data/rules into a RuleSet, CommandCache turns each rule into a command object, and
 * RuleProcessor runs those commands against a MessageContext built from an .eml file. LoadedRules
 * is a class fixture, so the files are read and the static CommandCache is filled once for every
 * test in the class, and the processor tests rely on that cache being loaded first. The other
 * tests cover helpers the pipeline uses: Perl regex conversion, replace_tag expansion and
 * conversion between HTML and plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvbeDex.Spam.SpamAssassin;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;
using EvbeDex.Spam.SpamAssassin.RuleParser;
using Xunit;

namespace EvbeDex.Tests.Spam
{
    /// <summary>The test rule set, read and loaded into the command cache once.</summary>
    public class LoadedRules
    {
        public readonly RuleSet Rules;

        public LoadedRules()
        {
            Rules = new RuleReader().GetRules(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spam", "Data", "rules"), "*.cf"));
            // Clearing first keeps commands left from an earlier fill of the static cache out of
            // this rule set.
            CommandCache.Commands.Clear();
            CommandCache.LoadFromRuleSet(Rules);
        }
    }

    public class SpamAssassinTests : IClassFixture<LoadedRules>
    {
        private readonly LoadedRules loaded;

        public SpamAssassinTests(LoadedRules loaded)
        {
            this.loaded = loaded;
        }

        private static string Message(string name)
        {
            // Test messages are resolved from the test assembly's folder, not from the working
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spam", "Data", name);
        }

        [Fact]
        public void RulesAreReadOrderedAndCompiled()
        {
            string[] names = loaded.Rules.Rules.Select(r => r.RuleName).ToArray();
            Assert.Contains("EVB_SUBJ_MONEY", names);
            Assert.Contains("EVB_REPLACED", names);
            Assert.DoesNotContain("EVB_LEFT_OUT", names);
            Assert.DoesNotContain("EVB_DKIM_ONLY", names);
            Assert.DoesNotContain("EVB_NO_SCORE", names);
            Assert.DoesNotContain("EVB_ZEROED", names);
            // Meta rules come back in this fixed order, including the __-prefixed ones; every one
            // must have a non-null MetaType.
            Assert.Equal(new[] { "EVB_META_BOTH", "EVB_META_SUM", "EVB_META_NOT", "EVB_META_MIXED", "EVB_META_MIXED_NOT", "EVB_META_TENS",
                "__EVB_META_LOW", "__EVB_META_MID", "EVB_META_TOP" }, loaded.Rules.MetaRules.Select(m => m.RuleName));
            Assert.All(loaded.Rules.MetaRules, m => Assert.NotNull(m.MetaType));

            // Single throws if a rule produced no command or more than one, so each lookup also
            // checks that the cache holds exactly one command for that rule name.
            CommandBase viagra = CommandCache.Commands.Single(c => c.Rule.RuleName == "EVB_BODY_VIAGRA");
            Assert.Equal(4.0, viagra.Score);
            Assert.Equal("Mentions a blue pill", viagra.Description);
            Assert.IsType<BodyEvalCommand>(CommandCache.Commands.Single(c => c.Rule.RuleName == "EVB_EVAL_TEST"));
            Assert.IsType<HeaderExistsCommand>(CommandCache.Commands.Single(c => c.Rule.RuleName == "EVB_HAS_XMAILER"));
            Assert.IsType<MetaCommand>(CommandCache.Commands.Single(c => c.Rule.RuleName == "EVB_META_SUM"));
            Assert.DoesNotContain(CommandCache.Commands, c => c.Rule.RuleName == "EVB_MIME_NOT");

            // Quoted eval arguments keep their commas.
            Assert.Equal(new[] { "a,b", "c" }, ((EvalCommand)new HeaderRule("EVB_H", "eval:check_it('a,b', 'c')", "", "", "").GetCommand()).Arguments);
            Assert.Equal(new[] { "a,b", "c" }, ((EvalCommand)new BodyRule("EVB_B", "eval:check_it('a,b', 'c')", "", "", "").GetCommand()).Arguments);

            // A meta rule that doesn't compile is reported with the compiler's words.
            string folder = Path.Combine(Path.GetTempPath(), "evbedex-rules-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(folder);
            // The meta expression ends in a dangling && so that compiling it fails.
            File.WriteAllText(Path.Combine(folder, "50_bad.cf"), "header EVB_A Subject =~ /a/\nscore EVB_A 1\nmeta EVB_BAD EVB_A &&\nscore EVB_BAD 1\n");
            InvalidOperationException failed = Assert.Throws<InvalidOperationException>(() => new RuleReader().GetRules(Directory.GetFiles(folder)));
            Assert.StartsWith("Meta rules did not compile: ", failed.Message);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SpamScoresOverTheThresholdAndHamBelow()
        {
            RuleProcessor processor = new RuleProcessor();
            Dictionary<CommandBase, RuleProcessingContext> results = processor.GetTestResults(new MessageContext(Message("spam.eml")));
            // Passing true gives each hit as a line of score, name and optional description; the
            // test trims trailing whitespace and sorts both sides, so neither padding nor hit
            // order matters.
            List<string> hits = processor.GetFailedTestList(results, true);
            string[] expected = { "1.0 EVB_RETURN_PATH", "2.5 EVB_SUBJ_MONEY Subject talks about free money", "0.5 EVB_HAS_XMAILER", "1.2 EVB_FROM_NAME",
                "4.0 EVB_BODY_VIAGRA Mentions a blue pill", "0.8 EVB_RAW_FONT", "1.5 EVB_URI_CLICK", "0.7 EVB_MIME_EXE", "1.1 EVB_REPLACED",
                "1.0 EVB_META_BOTH", "0.5 EVB_META_SUM", "0.1 EVB_META_NOT", "0.0 EVB_NO_LIST_ID", "0.3 EVB_SUBJ_BRACES", "0.2 EVB_MIME_COMMAS",
                "0.4 EVB_META_MIXED", "0.6 EVB_META_TENS", "0.8 EVB_META_TOP", "0.4 EVB_BODY_SUBJECT" };
            Assert.Equal(expected.OrderBy(h => h), hits.Select(h => h.TrimEnd()).OrderBy(h => h));

            SpamAssassinResult spam = new RuleProcessor().ProcessAllRules(new MessageContext(Message("spam.eml")));
            // 17.6 is the sum of the nineteen listed scores (1.0 + 2.5 + ... + 0.4), compared to
            // six decimal places; FailedRules has 21 entries, two more than the listed hits.
            Assert.Equal(17.6, spam.Score, 6);
            Assert.True(spam.Score > spam.Threshold);
            Assert.Equal(21, spam.FailedRules.Count);

            // Each ProcessAllRules call uses a new RuleProcessor, but the commands come from the
            // same static cache.
            SpamAssassinResult ham = new RuleProcessor().ProcessAllRules(new MessageContext(Message("ham.eml")));
            Assert.Equal(0.1, ham.Score, 6);
            Assert.True(ham.Score < ham.Threshold);
        }

        [Fact]
        public void MessageContextServesTheRules()
        {
            MessageContext context = new MessageContext(Message("spam.eml"));
            // Header names are keyed in lower case and map to positions; Return-Path is the first
            // header, at index 0.
            Assert.Equal(new[] { 0 }, context.HeaderFieldMap["return-path"]);
            Assert.Equal("winner@spam.example", context.FromAddress.Address);
            Assert.Equal("Lottery Winner", context.FromAddress.FriendlyName);
            // LinearParts counts every MIME part in the flattened tree (5 here), while only two
            // are known text parts; the HTML part keeps HtmlText and exposes tag-free PlainText.
            Assert.Equal(5, context.LinearParts.Count);
            Assert.Equal(2, context.KnownTextPartStrings.Count);
            TextPartStrings html = context.KnownTextPartStrings.Values.Single(v => v.HtmlText.Length > 0);
            Assert.DoesNotContain("<font", html.PlainText);
            Assert.Contains("Buy viagra", html.PlainText);
            Assert.Equal(new[] { "http://click.spam.example/buy" }, context.MessageUris);
            // RawHeaderText begins at the first header and RawBody at the first boundary line, so
            // the split falls at the blank line after the headers.
            Assert.StartsWith("Return-Path:", context.RawHeaderText);
            Assert.StartsWith("--b1", context.RawBody);
        }

        [Fact]
        public void PerlRegexesConvertWithTheirFlags()
        {
            Regex simple = RegexConverter.ConvertFromPerl("/fr[e3]{2}\\s+money/i");
            // A trailing i maps to IgnoreCase and nothing else; {2} and \s+ pass through
            // unchanged, so two e's and two spaces match.
            Assert.Equal(RegexOptions.IgnoreCase, simple.Options);
            Assert.Matches(simple, "FREE  Money");
            // m{...} uses braces as delimiters, so the / inside needs no escape; s lets the dot
            // match the newline between b and c, and m lets ^ match after the first newline.
            Regex braces = RegexConverter.ConvertFromPerl("m{^a/b.c$}msx");
            Assert.Equal(RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace, braces.Options);
            Assert.Matches(braces, "x\na/b\nc");
            // ! is the delimiter here and o maps to Compiled; a \n in the pattern matches both
            // CRLF and bare LF line ends.
            Regex other = RegexConverter.ConvertFromPerl("m!line\\nnext!o");
            Assert.Equal(RegexOptions.Compiled, other.Options);
            Assert.Matches(other, "line\r\nnext");
            Assert.Matches(other, "line\nnext");
            // Each \n is widened on its own, so two in a row match two CRLFs.
            Assert.Matches(RegexConverter.ConvertFromPerl("/\\n\\nfoo/"), "a\r\n\r\nfoo");
        }

        [Fact]
        public void ReplaceTagsExpandWithInterAndPostParts()
        {
            // The cache is static; the later EVBT_X line leaves the first value in place, as the
            // first assertion shows.
            ReplacableRuleCache.AddRule("replace_tag EVBT_X [x]", null);
            ReplacableRuleCache.AddRule("replace_tag EVBT_Y [y]", null);
            ReplacableRuleCache.AddRule("replace_inter EVBT_SEP [\\s-]?", null);
            ReplacableRuleCache.AddRule("replace_post EVBT_MORE {1,3}", null);
            ReplacableRuleCache.AddRule("replace_tag EVBT_X [ignored]", null);
            Assert.Equal("/[x][y]/", ReplacableRuleCache.ProcessReplacement("/<EVBT_X><EVBT_Y>/"));
            // <inter NAME> puts its value only between consecutive tags, never before the first
            // tag or after the last.
            Assert.Equal("/[x][\\s-]?[y]/", ReplacableRuleCache.ProcessReplacement("/<inter EVBT_SEP><EVBT_X><EVBT_Y>/"));
            // <post NAME> appends its value after every tag; plain text such as the x in the next
            // case is left alone.
            Assert.Equal("/[x]{1,3}[y]{1,3}/", ReplacableRuleCache.ProcessReplacement("/<post EVBT_MORE><EVBT_X><EVBT_Y>/"));
            Assert.Equal("/x[x]{1,3}[\\s-]?[y]{1,3}/", ReplacableRuleCache.ProcessReplacement("/<post EVBT_MORE>x<inter EVBT_SEP><EVBT_X><EVBT_Y>/"));
            // An undefined tag throws KeyNotFoundException instead of being left in the pattern.
            Assert.Throws<KeyNotFoundException>(() => ReplacableRuleCache.ProcessReplacement("/<EVBT_NONE>/"));
        }

        [Fact]
        public void HtmlConvertsToPlainTextAndBack()
        {
            Assert.Equal("Hello world & you", HtmlConverter.HtmlToPlainText("<p>Hello <b>world</b> &amp; you</p>").Trim());
            // The input is trimmed, & and < are escaped, and CRLF becomes <br />.
            Assert.Equal("a &amp; b &lt; c<br />d", HtmlConverter.PlainTextToHtml(" a & b < c\r\nd "));
            // With false, only the ends are trimmed and the inner run of spaces stays.
            Assert.Equal("a   b", HtmlConverter.TrimSpaces("  a   b  ", false));
            Assert.Equal("Big Sale", HtmlConverter.HtmlToPlainTextSaveImgAltText("<img alt='Big Sale'>").Trim());
            Assert.Equal("Only 9.99 today", HtmlConverter.HtmlToPlainTextSaveImgAltText("<img alt=\"Only 9.99 today\" />").Trim());
            // Only alt text on img is kept: an img without alt adds nothing, and an alt on another
            // tag such as b is dropped.
            Assert.Equal("Hello there", HtmlConverter.HtmlToPlainTextSaveImgAltText("<img src='x.gif'> Hello <b alt='y'>there</b>").Trim());
            // Unquoted alt values are read as well.
            Assert.Equal("Sale now x", HtmlConverter.HtmlToPlainTextSaveImgAltText("<img alt=Sale> now <b>x</b>").Trim());
        }
    }
}
