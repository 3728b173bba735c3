/*
 * Builds one MIME message as text. The constructors generate a random Message-ID and, for
 * multipart types, a random boundary, and they record Content-Type and MIME-Version as headers;
 * the four-argument form also records a charset and a Content-Transfer-Encoding. Headers live in a
 * dictionary keyed by MimeHeader.HashKey, so setting the same name again replaces the earlier
 * value. The From, To, CC, BCC, Subject and Date properties go through the same SetHeader and
 * GetHeader pair. ToString writes the sorted headers and a blank line, then either each MimePart
 * between boundary lines or the body that EncodedData produces from Data and the chosen transfer
 * encoding.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvbeDex.Common.MIME
{
    /// <summary>
    /// Creates an email message in a MIME constructed format.
    /// </summary>
    public class MimeMessageCreator
    {
        /// <summary>
        /// Set only for multipart content types; ToString writes it around each part.
        /// </summary>
        private string boundary;
        private string messageID;
        private Dictionary<string, MimeHeader> headers = new Dictionary<string, MimeHeader>();
        /// <summary>
        /// Indexed by the integer value of a MIMETransferEncoding, so its order has to match that
        /// enum; a value outside 0–3 throws IndexOutOfRangeException where the table is read.
        /// </summary>
        private static string[] ContentTransferEncodingLookup = new string[] { "7bit", "quoted-printable", "base64", "8bit" };
        private string data;
        /// <summary>
        /// MimeParts belonging to this message.  If the message is part of a 
        /// a multipart message.
        /// </summary>
        public List<MimePart> Parts = new List<MimePart>();
        /// <summary>
        /// Encoding and transfer encoding default to ASCII and None. Only the four-argument
        /// constructor changes them, and EncodedData reads both.
        /// </summary>
        private Encoding encoding = Encoding.ASCII;
        private MIMETransferEncoding contentTransferEncoding = MIMETransferEncoding.None;

        /// <summary>
        /// Simple constructor.  Sets the content type.
        /// </summary>
        /// <param name="ContentType">Content Type of email (ex: text)</param>
        /// <param name="ContentSubType">Content Sub Type of email (ex: plain)</param>
        public MimeMessageCreator(string ContentType, string ContentSubType)
        {
            Random ran = new Random();
            // Three random non-negative ints in lowercase hex make up the Message-ID.
            messageID = string.Format("<{0:x}${1:x}${2:x}$@com>", ran.Next(), ran.Next(), ran.Next());
            if (string.Equals(ContentType, "multipart", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only the third and fourth format arguments appear in the boundary, as uppercase
                // hex after a fixed prefix. The Content-Type value is folded with a CRLF and a
                // tab, so the boundary parameter continues on the next header line.
                boundary = string.Format("----=_NextPart_000_0001_{2:X}.{3:X}", 0, 1, ran.Next(), ran.Next());
                SetHeader("Content-Type", string.Format("{0}/{1};\r\n\tboundary=\"{2}\"", ContentType, ContentSubType, boundary));
            }
            else
            {
                SetHeader("Content-Type", string.Format("{0}/{1}", ContentType, ContentSubType));
            }
            SetHeader("Message-ID", messageID);
            SetHeader("MIME-Version", "1.0");
        }

        /// <summary>
        /// Constructor that sets the content type, codepage and transfer encoding.
        /// </summary>
        /// <param name="ContentType">Content Type of email (ex: text)</param>
        /// <param name="ContentSubType">Content Sub Type of email (ex: plain)</param>
        /// <param name="codepage">Codepage number (1252, 65001, etc)</param>
        /// <param name="TransferEncoding">Content transfer encoding.</param>
        /// <seealso cref="MIMETransferEncoding"/>
        public MimeMessageCreator(string ContentType, string ContentSubType, int codepage, MIMETransferEncoding TransferEncoding)
        {
            Random ran = new Random();
            messageID = string.Format("<{0:x}${1:x}${2:x}$@com>", ran.Next(), ran.Next(), ran.Next());
            contentTransferEncoding = TransferEncoding;
            // With transfer encoding None the codepage is ignored and ASCII is used; otherwise
            // Encoding.GetEncoding throws for a codepage the platform does not know.
            if (TransferEncoding == MIMETransferEncoding.None)
            {
                encoding = Encoding.ASCII;
            }
            else
            {
                encoding = Encoding.GetEncoding(codepage);
            }
            // BodyName becomes the charset written into the Content-Type of a non-multipart
            // message; a multipart message gets a boundary instead and no charset.
            string tmpBodyPage = encoding.BodyName;
            if (string.Equals(ContentType, "multipart", StringComparison.InvariantCultureIgnoreCase))
            {
                boundary = string.Format("----=_NextPart_000_0001_{2:X}.{3:X}", 0, 1, ran.Next(), ran.Next());
                SetHeader("Content-Type", string.Format("{0}/{1};\r\n\tboundary=\"{2}\"", ContentType, ContentSubType, boundary));
            }
            else
            {
                SetHeader("Content-Type", string.Format("{0}/{1};\r\n\tcharset=\"{2}\"", ContentType, ContentSubType, tmpBodyPage));
            }
            SetHeader("Message-ID", messageID);
            SetHeader("MIME-Version", "1.0");
            // Unlike the two-argument constructor, this one always writes a
            // Content-Transfer-Encoding header.
            SetHeader("Content-Transfer-Encoding", ContentTransferEncodingLookup[(int)contentTransferEncoding]);
        }

        /// <summary>
        /// Sets a MIME formatted header.
        /// </summary>
        public void SetHeader(string Key, string Value)
        {
            MimeHeader hdr = new MimeHeader(Key, Value);
            // Assigning through the indexer overwrites any header with the same HashKey instead of
            // adding a second one.
            headers[hdr.HashKey] = hdr;
        }

        /// <summary>
        /// Gets a header value.
        /// </summary>
        public string GetHeader(string Key)
        {
            MimeHeader hdr = null;
            // The key is lower-cased before the lookup, so a header is found only if its HashKey
            // is stored in that form; a missing header yields an empty string, never null.
            if (headers.TryGetValue(Key.ToLowerInvariant(), out hdr))
            {
                return hdr.Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Forces encoding of a message based on its content transfer encoding.
        /// </summary>
        public string EncodedData
        {
            get
            {
                // The body is encoded again from the current Data each time this property is read.
                // B64 data goes out unchanged, and a transfer encoding not handled here produces
                // an empty body.
                switch (contentTransferEncoding)
                {
                    case MIMETransferEncoding.None:
                        // None means no declared transfer encoding, and the body is the raw bytes
                        // of the chosen encoding read back as text.
                        return MimeEncoder.EncodeTo8Bit(encoding, data);
                    case MIMETransferEncoding.B64:
                        return data;
                    case MIMETransferEncoding.QP:
                        return MimeEncoder.EncodeToQuotedPrintable(data, encoding);
                    case MIMETransferEncoding.SevenBit:
                        return MimeEncoder.EncodeTo7Bit(data);
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Raw data.  Setting this property will simply override the current data.
        /// </summary>
        public string Data
        {
            get { return data; }
            set
            {
                data = value;
            }
        }

        /// <summary>
        /// Sets the From MIME header.
        /// </summary>
        public string From
        {
            get { return GetHeader("From"); }
            set { SetHeader("From", value); }
        }

        /// <summary>
        /// Sets the To MIME header.
        /// </summary>
        public string To
        {
            get { return GetHeader("To"); }
            set { SetHeader("To", value); }
        }

        /// <summary>
        /// Sets the CC MIME header.
        /// </summary>
        public string CC
        {
            get { return GetHeader("CC"); }
            set { SetHeader("CC", value); }
        }

        /// <summary>
        /// Sets the BCC MIME header.
        /// </summary>
        public string BCC
        {
            get { return GetHeader("BCC"); }
            set { SetHeader("BCC", value); }
        }

        /// <summary>
        /// Sets the Subject MIME header.
        /// </summary>
        public string Subject
        {
            get { return GetHeader("Subject"); }
            set { SetHeader("Subject", value); }
        }

        /// <summary>
        /// Sets the Date MIME header.
        /// </summary>
        public string Date
        {
            get { return GetHeader("Date"); }
            set { SetHeader("Date", value); }
        }

        /// <summary>
        /// Assembles the message into MIME format.
        /// </summary>
        public override string ToString()
        {
            StringBuilder tmp = new StringBuilder();
            // Headers are written in the order defined by MimeHeader's own comparison, not in the
            // order they were set.
            List<MimeHeader> sorted = new List<MimeHeader>(headers.Values);
            sorted.Sort();
            foreach (MimeHeader s in sorted)
            {
                tmp.AppendLine(s.ToString());
            }
            // The empty line separates the header block from the body.
            tmp.AppendLine(string.Empty);
            // A non-empty Parts list takes precedence over Data: the body is then the preamble,
            // each part introduced by a "--boundary" line, and a closing "--boundary--" line, and
            // Data is not written.
            if (Parts.Count > 0)
            {
                tmp.AppendLine("This is a multipart message in MIME format.\r\n");
                foreach (MimePart s in Parts)
                {
                    tmp.AppendLine(string.Format("--{0}\r\n{1}", boundary, s.ToString()));
                }
                tmp.AppendLine(string.Format("--{0}--", boundary));
            }
            else
                tmp.AppendLine(this.EncodedData);

            return tmp.ToString();
        }
    }
}
