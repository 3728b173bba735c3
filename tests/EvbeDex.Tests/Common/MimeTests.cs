/*
 * Exercises the MIME message builder, the transfer encoders, encoded-word parsing, email address
 * formatting, header folding and recipient sorting. MimeMessageCreator takes a type, subtype, code
 * page and transfer encoding, derives the Content-Type and Content-Transfer-Encoding headers from
 * them, and ToString writes the headers and then the body. Multipart messages pick each part's
 * encoding from its text, and long non-ASCII header text is split into several encoded words
 * joined by folding.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvbeDex.Common.MIME;
using EvbeDex.Common.SmtpClient;
using EvbeDex.Common.Text;
using Xunit;

namespace EvbeDex.Tests.Common
{
    public class MimeTests
    {
        [Fact]
        public void MessageCreatorWritesHeadersAndBodyInEachEncoding()
        {
            // Code page 65001 is UTF-8, which becomes the charset parameter checked below.
            MimeMessageCreator message = new MimeMessageCreator("text", "plain", 65001, MIMETransferEncoding.QP);
            message.From = "a@example.com";
            message.To = "b@example.com";
            message.CC = "c@example.com";
            message.BCC = "d@example.com";
            message.Subject = "Hello";
            message.Date = "Mon, 1 Jan 2024 10:00:00 +0000";
            message.SetHeader("X-Custom", "one");
            message.Data = "Grüße";
            // Header names are looked up without regard to case, and a missing header gives an
            // empty string.
            Assert.Equal("one", message.GetHeader("x-custom"));
            Assert.Equal("c@example.com", message.CC);
            Assert.Equal("", message.GetHeader("Missing"));
            Assert.Equal("quoted-printable", message.GetHeader("Content-Transfer-Encoding"));
            // The charset parameter is folded onto its own line with CRLF and a tab.
            Assert.Equal("text/plain;\r\n\tcharset=\"utf-8\"", message.GetHeader("content-type"));
            string text = message.ToString();
            Assert.Contains("Subject: Hello", text);
            Assert.Contains("X-Custom: one", text);
            // Searching for "\nCC:" skips the CC inside "BCC:", so this checks the order BCC, then
            // CC, then Date.
            Assert.True(text.IndexOf("BCC:") < text.IndexOf("\nCC:") && text.IndexOf("\nCC:") < text.IndexOf("Date:"));
            // The body follows a blank line and is quoted-printable of the UTF-8 bytes: ü becomes
            // =C3=BC and ß becomes =C3=9F.
            Assert.EndsWith(Environment.NewLine + Environment.NewLine + "Gr=C3=BC=C3=9Fe" + Environment.NewLine, text);

            // Each transfer encoding maps to its header value: SevenBit to 7bit, B64 to base64,
            // None to 8bit.
            Assert.Equal("7bit", new MimeMessageCreator("text", "plain", 65001, MIMETransferEncoding.SevenBit).GetHeader("Content-Transfer-Encoding"));
            MimeMessageCreator b64 = new MimeMessageCreator("text", "plain", 65001, MIMETransferEncoding.B64) { Data = "SGk=" };
            Assert.Equal("base64", b64.GetHeader("Content-Transfer-Encoding"));
            // With B64, EncodedData equals Data unchanged.
            Assert.Equal("SGk=", b64.EncodedData);
            MimeMessageCreator raw = new MimeMessageCreator("text", "plain", 65001, MIMETransferEncoding.None) { Data = "abc" };
            Assert.Equal("8bit", raw.GetHeader("Content-Transfer-Encoding"));
            // With None the charset falls back to us-ascii even though code page 65001 was passed.
            Assert.Equal("text/plain;\r\n\tcharset=\"us-ascii\"", raw.GetHeader("Content-Type"));
            Assert.Equal("abc", raw.EncodedData);
        }

        [Fact]
        public void MultipartMessageWritesEachPartBetweenBoundaries()
        {
            MimeMessageCreator message = new MimeMessageCreator("multipart", "alternative");
            message.Parts.Add(new MimePart("text", "plain") { Body = "plain text" });
            message.Parts.Add(new MimePart("text", "html") { Body = "<p>Café</p>" });
            string contentType = message.GetHeader("Content-Type");
            // The boundary is the text after boundary=" (10 characters) up to the closing quote.
            string boundary = contentType.Substring(contentType.IndexOf("boundary=\"") + 10).TrimEnd('"');
            string text = message.ToString();
            string[] pieces = text.Split(new[] { "--" + boundary }, StringSplitOptions.None);
            // Splitting on the delimiter gives four pieces: the headers before the first
            // delimiter, the two parts, and the tail after the last.
            Assert.Equal(4, pieces.Length);
            // The ASCII part gets 7bit while the part with é gets quoted-printable, the same
            // choice GetBestEncoding makes below.
            Assert.Contains("Content-Type: text/plain;\r\n\tcharset=\"utf-8\"\r\nContent-Transfer-Encoding: 7bit\r\n\r\nplain text", pieces[1]);
            Assert.Contains("Content-Transfer-Encoding: quoted-printable\r\n\r\n<p>Caf=C3=A9</p>", pieces[2]);
            // The last delimiter is followed by "--", which closes the multipart body.
            Assert.StartsWith("--", pieces[3]);
            Assert.Equal("1.0", message.GetHeader("MIME-Version"));
        }

        [Fact]
        public void EncodersFollowTheirRules()
        {
            // Pure ASCII text needs only 7bit, and any non-ASCII character moves it to
            // quoted-printable.
            Assert.Equal(MIMETransferEncoding.SevenBit, MimeEncoder.GetBestEncoding("plain"));
            Assert.Equal(MIMETransferEncoding.QP, MimeEncoder.GetBestEncoding("naïve"));

            // The equals sign becomes =3D, the tab and the CRLF stay as they are, and é becomes
            // its two UTF-8 bytes =C3=A9.
            Assert.Equal("a=3Db\tc=C3=A9\r\nnext", MimeEncoder.EncodeToQuotedPrintable("a=b\tc\u00e9\r\nnext", Encoding.UTF8));
            string longLine = MimeEncoder.EncodeToQuotedPrintable(new string('x', 100), Encoding.ASCII);
            // 100 characters break after 75 with a soft break "=", so the first line is 76
            // characters, the quoted-printable limit, and the other 25 follow.
            Assert.Equal(new string('x', 75) + "=\r\n" + new string('x', 25), longLine);

            // Characters outside ASCII become question marks.
            Assert.Equal("caf?", MimeEncoder.EncodeTo7Bit("café"));
            // Joining 20 nulls with spaces gives 19 spaces, each turned into "word ", so the
            // 95-character input must be wrapped at CRLF to LineLength.
            string wrapped = MimeEncoder.EncodeTo7Bit(string.Join(" ", new string[20]).Replace(" ", "word "));
            foreach (string line in wrapped.Split(new[] { "\r\n" }, StringSplitOptions.None))
                Assert.True(line.Length <= MimeEncoder.LineLength, line);
            // EncodeTo8Bit turns the text into UTF-8 bytes and reads them back with
            // Encoding.Default.
            Assert.Equal(Encoding.Default.GetString(Encoding.UTF8.GetBytes("é")), MimeEncoder.EncodeTo8Bit(Encoding.UTF8, "é"));
        }

        [Fact]
        public void EncodedWordsParseAndAddressesFormat()
        {
            // Parse splits an encoded word into charset, subtype (B or Q, case ignored) and the
            // still-encoded text.
            Word utf8 = Word.Parse("=?UTF-8?B?w6k=?=");
            Assert.Equal(Encoding.UTF8.WebName, utf8.Encoding.WebName);
            Assert.Equal(EncodingSubtype.B, utf8.SubType);
            Assert.Equal("w6k=", utf8.Text);
            Word latin = Word.Parse("=?iso-8859-1?q?caf=E9?=");
            // 28591 is the code page of ISO-8859-1.
            Assert.Equal(28591, latin.Encoding.CodePage);
            Assert.Equal(EncodingSubtype.Q, latin.SubType);
            // An unknown subtype, an unknown charset and text that is no encoded word all throw.
            Assert.Throws<Exception>(() => Word.Parse("=?utf-8?X?abc?="));
            Assert.Throws<Exception>(() => Word.Parse("=?no-such-charset?B?abc?="));
            Assert.Throws<Exception>(() => Word.Parse("plain"));
            // Charset names match without regard to case, and an unknown name gives Charset.None.
            Assert.Equal(Charset.Iso_8859_13, TextEncodingConverter.GetCharset("ISO-8859-13"));
            Assert.Equal(Charset.Koi8_R, TextEncodingConverter.GetCharset("koi8-r"));
            Assert.Equal(Charset.None, TextEncodingConverter.GetCharset("x-unknown"));

            EmailAddress named = new EmailAddress { Address = "zoe@example.com", FriendlyName = "Zoë Ångström" };
            // Format quotes the friendly name and brackets the address; with no friendly name it
            // gives the bare address.
            Assert.Equal("\"Zoë Ångström\" <zoe@example.com>", named.Format);
            Assert.Equal("Zoë Ångström", named.FriendlyIfPossible);
            // The encoded form puts the non-ASCII name into a UTF-8 base64 encoded word inside the
            // quotes.
            string encoded = named.FormatWithBracketsEncoded(65001);
            Assert.Equal("\"=?utf-8?B?Wm/DqyDDhW5nc3Ryw7Zt?=\" <zoe@example.com>", encoded);
            EmailAddress bare = new EmailAddress { Address = "bob@example.com" };
            Assert.Equal("bob@example.com", bare.Format);
            Assert.Equal("<bob@example.com>", bare.FormatWithBrackets);
            Assert.Equal("<bob@example.com>", bare.FormatWithBracketsEncoded(65001));
            Assert.Equal("bob@example.com", bare.FriendlyIfPossible);
            // With only a friendly name the address part is left out, and with neither the result
            // is an empty quoted string.
            Assert.Equal("\"Team\"", new EmailAddress { FriendlyName = "Team" }.FormatWithBracketsEncoded(65001));
            Assert.Equal("\"\"", new EmailAddress().FormatWithBrackets);
            Assert.Equal("", new EmailAddress().FriendlyIfPossible);
        }

        [Fact]
        public void LongHeaderTextFoldsIntoShortEncodedWords()
        {
            // 60 é characters are 120 UTF-8 bytes and 160 base64 characters, too many for one
            // encoded word of at most 75, so the text must split.
            string name = new string('é', 60);
            EncodedResult result = EvbeDex.Common.Text.Encoder.EncodeHeaderString(name, 65001, "Subject");
            Assert.Equal(EncodedResult.TransferEncodings.Base64, result.transferEncoding);
            // Encoded words are joined by folding, CRLF plus one space.
            string[] words = result.text.Split(new[] { "\r\n " }, StringSplitOptions.None);
            Assert.True(words.Length > 1);
            // The first word must fit on the Subject line together with the 9-character field
            // name.
            Assert.True(words[0].Length + "Subject: ".Length <= 76);
            StringBuilder decoded = new StringBuilder();
            foreach (string word in words)
            {
                Assert.True(word.Length <= 75, word);
                // Each word decodes on its own, so no UTF-8 character may be split across two
                // words.
                decoded.Append(Encoding.UTF8.GetString(Convert.FromBase64String(Word.Parse(word).Text)));
            }
            Assert.Equal(name, decoded.ToString());
            // ASCII text passes through unencoded.
            Assert.Equal("plain", EvbeDex.Common.Text.Encoder.EncodeHeaderString("plain", 65001, "").text);
            // The address is taken from inside the brackets with surrounding spaces trimmed, and a
            // comma in the quoted name doesn't split it.
            Assert.Equal("a@b.c", EmailParser.GetEmailAddress("\"Name, Inc\" < a@b.c >"));
            Assert.Equal("a@b.c", EmailParser.GetEmailAddress(" a@b.c "));
        }

        [Fact]
        public void RecipientsSortByDomain()
        {
            // Entries are trimmed and lowercased, and an entry with no @ takes the whole string as
            // its domain.
            List<Recipient> recipients = new List<Recipient> { new Recipient(" Zed@B.example "), new Recipient("amy@c.example"), new Recipient("bob@a.example"), new Recipient("local") };
            // Sort orders by domain, so the entry whose domain is local comes after c.example.
            recipients.Sort();
            Assert.Equal(new[] { "bob@a.example", "zed@b.example", "amy@c.example", "local" }, recipients.ConvertAll(r => r.ToString()));
            Assert.Equal("b.example", recipients[1].Domain);
            Assert.Equal("local", recipients[3].Domain);
            Assert.NotNull(recipients[0].result);
        }
    }
}
