/*
 * Pins the behaviour of the shared helper library through small direct calls. The tests cover
 * wildcard and string matching, folder name encoding, sorting, logging, a bounded thread pool, CSV
 * output, address ranges, colour conversion, date and duration formatting, URL slugs, file and
 * data reader helpers, mail header parsing and the licence signature check. Each test builds its
 * own inputs, and the log and file tests delete what they create in the temp directory. The
 * expected values are worked out by hand and state the rules callers rely on, such as
 * case-insensitive matching or which characters force quoting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.UI.WebControls;
using EvbeDex.Common;
using EvbeDex.Common.Csv;
using EvbeDex.Common.Graphics;
using EvbeDex.Common.Logging;
using EvbeDex.Common.Text;
using EvbeDex.Events;
using EvbeDex.ZallaLio.Mime;
using Xunit;

namespace EvbeDex.Tests.Common
{
    public class CommonTests
    {
        /// <summary>
        /// Match takes the text by ref, so the argument is first copied into a local.
        /// </summary>
        private static bool Match(string pattern, string text)
        {
            return new WildCard(pattern).Match(ref text);
        }

        [Fact]
        public void WildCardsMatchStarsAndQuestionMarks()
        {
            // Matching ignores case, and * can span any run of characters, including the whole
            // local part.
            Assert.True(Match("*@example.com", "Bob@EXAMPLE.com"));
            Assert.False(Match("*@example.com", "bob@example.org"));
            Assert.True(Match("b?b@*.com", "bob@mail.com"));
            // A ? needs exactly one character, and bb has nothing left for it to take, so the
            // match fails.
            Assert.False(Match("b?b@*.com", "bb@mail.com"));
            Assert.True(Match("a*b*c", "axxbyyc"));
            // A trailing * also matches an empty end. In the last case a trailing ? demands one
            // more character than the text has.
            Assert.True(Match("inv?ice*", "Invoice"));
            Assert.True(Match("*r?lex*", "Your free r0lex"));
            Assert.False(Match("inv?ice?", "Invoice"));

            // SimpleWildCardMatch also ignores case and must cover the whole text, so abc does not
            // match abcd.
            Assert.True(WildCard.SimpleWildCardMatch("a*c", "abc"));
            Assert.True(WildCard.SimpleWildCardMatch("*.example.com", "mail.example.com"));
            Assert.True(WildCard.SimpleWildCardMatch("m??l.*", "MAIL.example"));
            Assert.False(WildCard.SimpleWildCardMatch("m??l.*", "mal.example"));
            Assert.False(WildCard.SimpleWildCardMatch("abc", "abcd"));
            Assert.True(WildCard.SimpleWildCardMatch("*", "anything"));
            Assert.True(WildCard.SimpleWildCardMatch("*.com", "smtp.company.com"));
            // Literal parts cannot share characters: ab and bc need four characters between them,
            // but abc has only three.
            Assert.False(WildCard.SimpleWildCardMatch("ab*bc", "abc"));
        }

        [Fact]
        public void StringExtensionsFollowTheirCallers()
        {
            Assert.False(((string)null).HasValue());
            Assert.True("x".HasValue());
            Assert.False(" \t".HasValueTrimmed());
            Assert.True(((string)null).IsNullOrEmpty());
            // EqualsInvariant is case-sensitive, and a null receiver gives false instead of
            // throwing.
            Assert.False("Basic".EqualsInvariant("basic"));
            Assert.False(((string)null).EqualsInvariant("us"));
            Assert.True("Basic abc".StartsWithInvariant("Basic"));
            Assert.True("rules/local.cf".EndsWithInvariant("local.cf"));
            // A ? matches any single character, so aba is found at index 2. Searching from index
            // 3, the next a at 4 has only one character after it, so the result is -1.
            Assert.Equal(2, "xxabab".IndexOfWithQuestionMark("a?a", 0));
            Assert.Equal(-1, "xxabab".IndexOfWithQuestionMark("a?a", 3));
            // An empty pattern matches at the start index itself, which here is the end of the
            // string.
            Assert.Equal(3, "abc".IndexOfWithQuestionMark("", 3));
            // Splits at every colon, not just the first, and trims each piece, so the value's own
            // colon splits it as well.
            string[] tokens = "X-CTCH-RefID : str=0001.0A:1 ".SplitAndTrim(':');
            Assert.Equal(new[] { "X-CTCH-RefID", "str=0001.0A", "1" }, tokens);
            // Rejoins the pieces from the given index with the separator, which restores the
            // value. Starting at the array length gives an empty string.
            Assert.Equal("str=0001.0A:1", tokens.JoinRemainingParts(":", 1));
            Assert.Equal("", tokens.JoinRemainingParts(":", 3));
            Assert.Equal(TimeSpan.FromSeconds(3), 3.Seconds());
        }

        [Fact]
        public void FolderNamesTranslateBothWays()
        {
            // The names follow the modified UTF-7 form used for IMAP mailbox names. é is U+00E9,
            // its UTF-16 bytes 00 E9 encode in Base64 as AOk, and the run is wrapped in & and -.
            Assert.Equal("Caf&AOk-", FolderNameTranslater.Translate("Café"));
            // A literal & is written as &- so that it cannot start an encoded run.
            Assert.Equal("A&-B", FolderNameTranslater.Translate("A&B"));
            Assert.Equal("&ZeVnLIqe-", FolderNameTranslater.Translate("日本語"));
            Assert.Equal("日本語/Café & Co", FolderNameTranslater.UnTranslate(FolderNameTranslater.Translate("日本語/Café & Co")));
            // An encoded run with no closing dash is left as it is instead of being decoded.
            Assert.Equal("Broken&AOk", FolderNameTranslater.UnTranslate("Broken&AOk"));
        }

        [Fact]
        public void GenericSorterOrdersByRoutinesInTurn()
        {
            List<string> words = new List<string> { "pear", "fig", "apple", "kiwi" };
            // The routines are tried in turn until one returns non-zero. The lengths are 3, 4, 4
            // and 5, and kiwi and pear tie at 4, so ordinal order puts kiwi first.
            words.Sort(new GenericSorter<string>((a, b) => a.Length - b.Length, (a, b) => string.CompareOrdinal(a, b)));
            Assert.Equal(new[] { "fig", "kiwi", "pear", "apple" }, words);
            // A key selector sorts by the returned IComparable, here the last letter, so apple,
            // which ends in e, comes first.
            words.Sort(new GenericSorter<string>(w => (IComparable)w[w.Length - 1]));
            Assert.Equal('e', words[0][words[0].Length - 1]);
            // With no routines, every pair compares as equal.
            Assert.Equal(0, new GenericSorter<string>(new System.Runtime.CompilerServices.EvbeDexFunc<string, string, int>[0]).Compare("a", "b"));
        }

        [Fact]
        public void LogWritesDatedFileAboveItsLevel()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
            // Set at Normal, the log keeps the Exception entry and drops the Detailed one.
            Log log = new Log(Path.Combine(dir, "app.log"), (int)EventManager.LogLevels.Normal);
            log.Add("kept", EventManager.LogLevels.Exception);
            log.Add("dropped", EventManager.LogLevels.Detailed);
            // Flush writes the pending entries, so the file is read only after this call.
            log.Flush();
            // The file name gains a yyyy.MM.dd- prefix for the current day and sits in the
            // directory of the given path.
            string file = Path.Combine(dir, DateTime.Now.ToString("yyyy.MM.dd") + "-app.log");
            string[] lines = File.ReadAllLines(file);
            Assert.Single(lines);
            // Each line ends with a space and the message, after whatever prefix the log adds.
            Assert.EndsWith(" kept", lines[0]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ThreadPoolIsBounded()
        {
            // The pool has two threads. Add starts the work and returns its Thread, or null once
            // both slots are busy.
            EvbeDex.Common.ThreadPool pool = new EvbeDex.Common.ThreadPool(2);
            ManualResetEvent release = new ManualResetEvent(false);
            Assert.NotNull(pool.Add(() => release.WaitOne()));
            Thread second = pool.Add(() => release.WaitOne());
            Assert.True(pool.IsFull);
            Assert.Equal(2, pool.ThreadsInUse);
            // With both workers blocked, a third Add returns null.
            Assert.Null(pool.Add(() => { }));
            release.Set();
            // Only the second thread is joined. The short sleep gives the first worker time to
            // finish and release its slot before the counts are checked.
            second.Join();
            Thread.Sleep(100);
            Assert.False(pool.IsFull);
            Assert.Equal(0, pool.ThreadsInUse);
        }

        /// <summary>
        /// CsvWriter.Write reads these public properties, and the expected line x,3 shows Name
        /// written before Count.
        /// </summary>
        private class Row
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void CsvWriterQuotesCommasAndQuotes()
        {
            MemoryStream stream = new MemoryStream();
            CsvWriter writer = new CsvWriter(stream);
            writer.Headers.AddRange(new[] { "Name", "Count" });
            writer.WriteHeader();
            // Fields containing a comma, a quote or a newline are wrapped in quotes with inner
            // quotes doubled, and plain text is written bare. A newline inside a field stays as it
            // is, while rows end in Environment.NewLine.
            writer.Write(new List<string> { "a,b", "say \"hi\"", "plain", "two\nlines" });
            writer.Write(new Row { Name = "x", Count = 3 });
            // Close finishes writing before the bytes are read back.
            writer.Close();
            string nl = Environment.NewLine;
            // The comparison would fail if a byte-order mark came before the text, so the writer
            // emits none.
            Assert.Equal("Name,Count" + nl + "\"a,b\",\"say \"\"hi\"\"\",plain,\"two\nlines\"" + nl + "x,3" + nl, Encoding.UTF8.GetString(stream.ToArray()));
        }

        [Fact]
        public void IPRangeChecksAddresses()
        {
            // Both ends of the range count as inside, and the range may cross the third octet.
            IPRange range = new IPRange("10.0.0.1", "10.0.1.255");
            Assert.True(range.CheckIP("10.0.0.1"));
            Assert.True(range.CheckIP("10.0.1.7"));
            Assert.False(range.CheckIP("10.0.2.0"));
            // An address that is not four numeric parts is reported as outside rather than
            // throwing, while a malformed bound in the constructor throws a plain Exception.
            Assert.False(range.CheckIP("10.0.x.1"));
            Assert.False(range.CheckIP("10.0.1"));
            Assert.Equal("10.0.0.1 to 10.0.1.255", range.ToString());
            Assert.Throws<Exception>(() => new IPRange("1.2.3", "1.2.3.4"));
        }

        [Fact]
        public void ColorHslConvertsAndAdjusts()
        {
            ColorHSL red = ColorHSL.FromColor(Color.FromArgb(255, 0, 0));
            // On this class's scale, pure red reads as hue 0 with saturation and luminance at 100.
            Assert.Equal(new long[] { 0, 100, 100 }, new[] { red.Hue, red.Saturation, red.Luminance });
            // AdjustHSL adds to the components, so shifting red's hue by 240 gives pure blue.
            Color blue = ColorHSL.AdjustHSL(Color.FromArgb(255, 0, 0), 240, 0, 0);
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), blue.ToArgb());
            // Hue and saturation default to 0, so luminance 50 gives grey, and half of 255
            // truncates to 127.
            Color grey = new ColorHSL { Luminance = 50 }.ToColor();
            Assert.Equal(127, grey.R);
            // Pulling luminance below zero clamps at black instead of wrapping.
            Assert.Equal(Color.Black.ToArgb(), ColorHSL.AdjustHSL(Color.White, 0, 0, -200).ToArgb());
        }

        [Fact]
        public void DatesAndTimeSpanViewsFormat()
        {
            DateTime when = new DateTime(2024, 2, 3, 4, 5, 6);
            // ToString writes the sortable year-month-day T hour:minute:second form, and
            // FromString trims surrounding spaces before parsing.
            Assert.Equal("2024-02-03T04:05:06", DateTimeHelper.ToString(when));
            Assert.Equal(when, DateTimeHelper.FromString(" 2024-02-03T04:05:06 "));
            string sep = System.Globalization.DateTimeFormatInfo.CurrentInfo.TimeSeparator;
            // A span of 1 day, 2 hours, 3 minutes and 4 seconds prints as days, then hours and
            // zero-padded minutes, with the seconds dropped and the culture's time separator.
            Assert.Equal("1d 2" + sep + "03", new TimeSpanMinutesOnly(new TimeSpan(1, 2, 3, 4)).ToString());
            Assert.Equal("-", new TimeSpanMinutesOnly(59).ToString());
            // 7384 seconds is 2 hours, 3 minutes and 4 seconds, printed with the hours unpadded
            // and the minutes and seconds padded.
            Assert.Equal("2" + sep + "03" + sep + "04", new TimeSpanSecondsOnly(when.Date, when.Date.AddSeconds(7384)).ToString());
            Assert.Equal("1h 1m 1s", new TimeSpanExtendedView(3661, true).ToString());
            // 86460 seconds is 1 day and 60 seconds. Without the second argument seconds are
            // omitted, so zero hours still show and the text ends at 1m, while 30 seconds print as
            // a dash.
            Assert.Equal("1d 0h 1m", new TimeSpanExtendedView(86460).ToString());
            Assert.Equal("-", new TimeSpanExtendedView(30).ToString());
        }

        [Fact]
        public void SeoUrlsAreShortLowerCaseAndDashed()
        {
            // The result is lower case, runs of spaces collapse to one dash, and the existing dash
            // is kept.
            Assert.Equal("400-rue-st-pierre", SeoUrlHelper.MakeUrlFriendlyString("400 rue   st-pierre"));
            // Characters such as & are removed without leaving a separator.
            Assert.Equal("abcdef", SeoUrlHelper.MakeUrlFriendlyString("ABC&DEF"));
            // Filler words such as the, a and for are dropped, and words past a limit are cut, so
            // the final words never appear.
            Assert.Equal("complete-guide-to-setting-up-mail-server-small-office",
                SeoUrlHelper.MakeUrlFriendlyString("The Complete Guide to Setting Up a Mail Server for the Small Office and the Home User"));
            Assert.Equal("b", SeoUrlHelper.MakeUrlFriendlyString("a b c d", 2, 3));
        }

        [Fact]
        public void FilesAndReaders()
        {
            // A path separator is not valid in a file name and becomes an underscore.
            Assert.Equal("a_b", FileHelper.RemoveInvalidCharactersFromFilename("a/b"));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "line one\nline two");
            // ReadFile returns the whole text unchanged, while ReadLine stops at the first
            // newline.
            Assert.Equal("line one\nline two", DisposableStreamReader.ReadFile(file));
            using (DisposableStreamReader reader = new DisposableStreamReader(file))
                Assert.Equal("line one", reader.ReadLine());
            File.Delete(file);
        }

        [Fact]
        public void DataReaderListAndListControlExtensions()
        {
            DataTable table = new DataTable();
            table.Columns.Add("n", typeof(long));
            table.Columns.Add("s", typeof(string));
            table.Columns.Add("b", typeof(int));
            table.Columns.Add("d", typeof(DateTime));
            table.Rows.Add(42L, "text", 1, new DateTime(2020, 1, 1));
            table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
            // The first row holds values and the second only DBNull, so each reader helper is
            // tried on both.
            using (IDataReader reader = table.CreateDataReader())
            {
                reader.Read();
                // ReadInt32 converts the long column, and ReadDateTimeAsTicks reads the same 42 as
                // a tick count.
                Assert.Equal(42, reader.ReadInt32("n"));
                Assert.Equal(new DateTime(42), reader.ReadDateTimeAsTicks("n"));
                Assert.Equal("text", reader.ReadString("s"));
                // An integer 1 reads as true.
                Assert.True(reader.ReadBool("b"));
                Assert.Equal(new DateTime(2020, 1, 1), reader.ReadNullableDateTime("d"));
                reader.Read();
                // For DBNull, the helpers without a default return null, or DateTime.MinValue when
                // reading ticks, while the overloads with a default return that default.
                Assert.Null(reader.ReadInt32("n"));
                Assert.Equal(7, reader.ReadInt32("n", 7));
                Assert.Equal(DateTime.MinValue, reader.ReadDateTimeAsTicks("n"));
                Assert.Null(reader.ReadString("s"));
                Assert.Equal("none", reader.ReadString("s", "none"));
                Assert.False(reader.ReadBool("b", false));
                Assert.Null(reader.ReadNullableDateTime("d"));
            }

            List<SqlParameter> parameters = new List<SqlParameter>();
            // The Add extension creates the parameter, appends it to the list and returns it.
            Assert.Equal("@id", parameters.Add("@id", 5).ParameterName);
            Assert.Equal("1,2,3", new List<int> { 1, 2, 3 }.Join());
            List<int> original = new List<int> { 1 };
            // Clone gives a separate list, so adding to the copy leaves the original with one
            // item.
            List<int> copy = original.Clone();
            copy.Add(2);
            Assert.Single(original);

            DropDownList list = new DropDownList();
            // Add stores each value as text, so 3.0 becomes 3.
            list.Items.Add("One", 1);
            list.Items.Add("Two", "2");
            list.Items.Add("Three", 3.0);
            list.Items.AddRange(new[] { new ListItem("Four", "4") });
            Assert.Equal(new[] { "1", "2", "3", "4" }, list.Items.Cast<ListItem>().Select(i => i.Value));
            DropDownList bound = new DropDownList();
            // QuickBind takes the names of the text and value properties, and the Id 10 becomes
            // the item's string value.
            bound.QuickBind(new[] { new { Text = "A", Id = 10 } }, "Text", "Id");
            Assert.Equal("10", bound.Items[0].Value);
        }

        [Fact]
        public void Rfc2822HeaderFieldsAddressesAndQuoting()
        {
            // Only the first colon splits name from value, and a folded line break with its
            // leading spaces unfolds to a single space.
            RFC2822HeaderField field = new RFC2822HeaderField("Subject: a: b\r\n   c");
            Assert.Equal("Subject", field.Name);
            Assert.Equal("a: b c", field.UnfoldedValue);
            Assert.Equal("Subject: a: b c", field.ToUnfoldedString());
            // A trailing colon on the name is not doubled, and the value is trimmed.
            Assert.Equal("X-Test: v", new RFC2822HeaderField("X-Test:", " v ").ToString());
            Assert.Throws<Exception>(() => new RFC2822HeaderField("no colon"));

            // Addresses render in the IMAP envelope form of name, route, mailbox and host, and an
            // address without a domain becomes NIL.
            Assert.Equal("NIL", new RFC2822Address { localPart = "bob" }.ToParenthesizedList());
            Assert.Equal("(NIL NIL \"bob\" \"example.com\")", new RFC2822Address { localPart = "bob", domain = "example.com" }.ToParenthesizedList());
            // A display name is written as a counted literal: {3}, then CRLF, then the three
            // characters.
            Assert.Equal("({3}\r\nBob NIL \"bob\" \"example.com\")", new RFC2822Address { displayName = "Bob", localPart = "bob", domain = "example.com" }.ToParenthesizedList());

            // EnQuote escapes quotes and backslashes with a backslash and wraps the result in
            // quotes, and DeQuote undoes it.
            string quoted = RFC2822Helper.EnQuote("say \"hi\" \\o/");
            Assert.Equal("\"say \\\"hi\\\" \\\\o/\"", quoted);
            Assert.Equal("say \"hi\" \\o/", RFC2822Helper.DeQuote(quoted));
            // Text already wrapped in quotes is returned unchanged.
            Assert.Equal("\"x\"", RFC2822Helper.EnQuote("\"x\""));
            string text = "\"a\\\"b\" (c (d) \"e)\") <f@g> atom,next";
            // Each helper returns the index of the construct's last character. The results are the
            // quote at 5 (the escaped quote at 3 is skipped), the parenthesis at 18 (the nested
            // pair and the ) inside quotes are skipped), the > at 24, and the m at 29 before the
            // comma.
            Assert.Equal(5, RFC2822Helper.GetQuotedStringEndIndex(text, 0));
            Assert.Equal(18, RFC2822Helper.GetCommentEndIndex(text, 7));
            Assert.Equal(24, RFC2822Helper.GetAngledAddressEndIndex(text, 20));
            Assert.Equal(29, RFC2822Helper.GetAtomEndIndex(text, 26));
            // An unclosed comment throws a plain Exception.
            Assert.Throws<Exception>(() => RFC2822Helper.GetCommentEndIndex("(open", 0));
        }

        [Fact]
        public void LicenceSignatureCheckRefusesForgeries()
        {
            using (System.Security.Cryptography.RSACryptoServiceProvider forger = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
            {
                byte[] forged = forger.SignData(Encoding.UTF8.GetBytes("licence=all"), "MD5");
                // A valid signature made over the exact text with a freshly generated key must
                // still be refused.
                Assert.False(Encryption.Verify("licence=all", Convert.ToBase64String(forged)));
            }
            // A 128-byte block of zeros is refused as well.
            Assert.False(Encryption.Verify("licence=all", Convert.ToBase64String(new byte[128])));
        }
    }
}
