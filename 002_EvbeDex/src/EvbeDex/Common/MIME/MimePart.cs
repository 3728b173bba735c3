using System;
using System.Collections.Generic;
using System.Text;

namespace EvbeDex.Common.MIME
{
    /// <summary>
    /// One part of a multipart message: its headers, a blank line and its encoded body.
    /// </summary>
    public class MimePart
    {
        public List<MimeHeader> Headers = new List<MimeHeader>();
        public string Body = "";
        private Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// A UTF-8 part whose transfer encoding is chosen from its body when it is written.
        /// </summary>
        public MimePart(string ContentType, string ContentSubType)
        {
            Headers.Add(new MimeHeader("Content-Type", string.Format("{0}/{1};\r\n\tcharset=\"{2}\"", ContentType, ContentSubType, encoding.BodyName)));
        }

        public override string ToString()
        {
            MIMETransferEncoding transferEncoding = MimeEncoder.GetBestEncoding(Body);
            StringBuilder tmp = new StringBuilder();
            foreach (MimeHeader header in Headers)
                tmp.Append(header.ToString()).Append("\r\n");
            tmp.Append("Content-Transfer-Encoding: ").Append(transferEncoding == MIMETransferEncoding.QP ? "quoted-printable" : "7bit").Append("\r\n\r\n");
            tmp.Append(transferEncoding == MIMETransferEncoding.QP ? MimeEncoder.EncodeToQuotedPrintable(Body, encoding) : MimeEncoder.EncodeTo7Bit(Body));
            return tmp.ToString();
        }
    }
}
