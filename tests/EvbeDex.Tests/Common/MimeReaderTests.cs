/*
 * Reads a sample message file from the test output's Data folder with MimeReader and checks header
 * fields, encoded-word decoding, parameters, the tree of parts and their decoded bodies. A minimal
 * message written to a temp file then shows the empty strings and defaults returned when headers
 * are absent.
 */
using System;
using System.IO;
using EvbeDex.ZallaLio.Mime;
using Xunit;

namespace EvbeDex.Tests.Common
{
    public class MimeReaderTests
    {
        /// <summary>
        /// Builds a path under the test binaries' folder; e.g. part Common and name nested.eml give
        /// Common/Data/nested.eml there.
        /// </summary>
        public static string DataFile(string part, string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, part, "Data", name);
        }

        [Fact]
        public void ReadsHeaderFieldsAndTheTreeOfParts()
        {
            MimeReader reader = new MimeReader(DataFile("Common", "nested.eml"));
            MimeHeader header = reader.Header;
            // Fields keep file order: index 1 is Received, the field after the Return-Path that
            // opens the raw header text.
            Assert.Equal(8, header.Fields.Count);
            Assert.Equal("Received", header.Fields[1].Name);
            Assert.Equal("Café menu – today", header.GetField("subject").DecodedValue);
            Assert.Equal("Zoë Ångström <zoe@sender.example>", header.Fields[3].DecodedValue);
            // An encoded word whose charset the platform doesn't know is left as written, not
            // dropped.
            Assert.Equal("=?x-no-such-charset?B?SGVsbG8=?= tail", new MimeHeaderField("X-Odd: =?x-no-such-charset?B?SGVsbG8=?= tail").DecodedValue);
            Assert.Equal("zoe@sender.example", EvbeDex.Common.Text.EmailParser.GetEmailAddress(header["From"]));
            MimeHeaderField contentType = header.GetField("Content-Type");
            // The quoted boundary holds a semicolon and a space yet stays a single parameter, so
            // parameter parsing respects quotes.
            Assert.Single(contentType.ParameterList);
            Assert.Equal("boundary", contentType.ParameterList[0].Name);
            Assert.Equal("outer; b", contentType.ParameterList[0].Value);
            // RawHeaderText keeps the header exactly, including the blank line that ends it.
            Assert.StartsWith("Return-Path: <bounce@sender.example>\r\n", reader.Message.RawHeaderText);
            Assert.EndsWith("\r\n\r\n", reader.Message.RawHeaderText);

            MimePartCollection parts = reader.Message.Parts;
            Assert.Equal(2, parts.Count);
            Assert.Equal("multipart/alternative", parts[0].ContentType);
            Assert.Equal(2, parts[0].Parts.Count);
            MimePart plain = parts[0].Parts[0];
            // Body is the raw quoted-printable text, and DecodedBody the text after decoding the
            // UTF-8 bytes it encodes.
            Assert.Equal("Caf=C3=A9 menu", plain.Body);
            Assert.Equal("Café menu", plain.DecodedBody);
            Assert.Equal("<p>Café</p>", parts[0].Parts[1].DecodedBody);
            Assert.Equal("text/html", parts[0].Parts[1].ContentType);
            MimePart attachment = parts[1];
            Assert.Equal("data.bin", attachment.Header.GetField("Content-Disposition").GetParameter("filename"));
            // The attachment decodes to the three bytes 0, 1 and 2, each read as one character,
            // and has no child parts.
            Assert.Equal("\0\u0001\u0002", attachment.DecodedBody);
            Assert.Empty(attachment.Parts);
        }

        [Fact]
        public void ReadsSenderAndGivesEmptyReturnPathWhenAbsent()
        {
            MimeReader reader = new MimeReader(DataFile("Common", "nested.eml"));
            Assert.Equal("bounce@sender.example", reader.Header.ReturnPath);
            Assert.Equal("203.0.113.7", reader.Header.SendersIP);
            // The property and the method must agree, and the reader from GetStreamReader covers
            // the whole file before the using block closes it.
            Assert.Equal("203.0.113.7", reader.Header.GetSendersIP());
            using (StreamReader stream = reader.GetStreamReader())
                Assert.Equal(new FileInfo(reader.FilePath).Length, stream.BaseStream.Length);

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "Received: from relay by mx; Mon, 1 Jan 2024\r\nFrom: a@b.example\r\n\r\nbody");
            MimeReader bare = new MimeReader(file);
            // No Return-Path field, and a Received line without an address, both give empty
            // strings rather than null.
            Assert.Equal(string.Empty, bare.Header.ReturnPath);
            Assert.Equal(string.Empty, bare.Header.SendersIP);
            // Header lookup ignores case and returns an empty string for a missing field.
            Assert.Equal("a@b.example", bare.Header["FROM"]);
            Assert.Equal(string.Empty, bare.Header["Missing"]);
            // Without a Content-Type field the message counts as text/plain.
            Assert.Equal("text/plain", bare.Message.ContentType);
            Assert.Equal("body", bare.Message.DecodedBody);
            File.Delete(file);
        }
    }
}
