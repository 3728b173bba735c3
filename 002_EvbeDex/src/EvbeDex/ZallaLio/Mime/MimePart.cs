using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// One part of a read message: its header, its raw body and, for a multipart, its child parts.
    /// The text is held one character per byte (ISO-8859-1), as the message was on disk.
    /// </summary>
    public class MimePart
    {
        internal static readonly Encoding Raw = Encoding.GetEncoding(28591);

        public MimeHeader Header = new MimeHeader();
        public string RawHeaderText = string.Empty;
        public string Body = string.Empty;
        public MimePartCollection Parts = new MimePartCollection();

        /// <summary>
        /// Reads a part from its text: header fields up to the first empty line, then the body,
        /// split at the boundary when the part is a multipart.
        /// </summary>
        public MimePart(string text)
        {
            int bodyStart = text.Length;
            int lineStart = 0;
            List<string> lines = new List<string>();
            while (lineStart < text.Length)
            {
                int end = text.IndexOf('\n', lineStart);
                int next = end == -1 ? text.Length : end + 1;
                string line = text.Substring(lineStart, (end == -1 ? text.Length : end) - lineStart).TrimEnd('\r');
                if (line.Length == 0)
                {
                    bodyStart = next;
                    break;
                }
                if ((line[0] == ' ' || line[0] == '\t') && lines.Count > 0)
                    lines[lines.Count - 1] += "\r\n" + line;
                else
                    lines.Add(line);
                lineStart = next;
            }
            RawHeaderText = text.Substring(0, Math.Min(bodyStart, text.Length));
            foreach (string line in lines)
                if (line.IndexOf(':') > 0)
                    Header.Fields.Add(new MimeHeaderField(line));
            Body = text.Substring(Math.Min(bodyStart, text.Length));

            MimeHeaderField contentType = Header.GetField("Content-Type");
            if (contentType != null && contentType.Value.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && contentType.GetParameter("boundary").Length > 0)
                ReadParts("--" + contentType.GetParameter("boundary"));
        }

        /// <summary>
        /// "type/subtype" in lower case; text/plain when the part has no Content-Type
        /// </summary>
        public string ContentType
        {
            get
            {
                string value = Header["Content-Type"];
                int semicolon = value.IndexOf(';');
                value = (semicolon == -1 ? value : value.Substring(0, semicolon)).Trim().ToLowerInvariant();
                return value.Length == 0 ? "text/plain" : value;
            }
        }

        /// <summary>
        /// The body with its transfer encoding undone, read in the part's charset
        /// </summary>
        public string DecodedBody
        {
            get
            {
                byte[] bytes;
                switch (Header["Content-Transfer-Encoding"].Trim().ToLowerInvariant())
                {
                    case "base64":
                        try { bytes = Convert.FromBase64String(Body.Replace("\r", "").Replace("\n", "").Trim()); }
                        catch (FormatException) { bytes = Raw.GetBytes(Body); }
                        break;
                    case "quoted-printable":
                        bytes = DecodeQuotedPrintable(Body.Replace("=\r\n", "").Replace("=\n", ""));
                        break;
                    default:
                        bytes = Raw.GetBytes(Body);
                        break;
                }
                MimeHeaderField contentType = Header.GetField("Content-Type");
                Encoding encoding = Raw;
                try
                {
                    if (contentType != null && contentType.GetParameter("charset").Length > 0)
                        encoding = Encoding.GetEncoding(contentType.GetParameter("charset"));
                }
                catch (ArgumentException) { }
                return encoding.GetString(bytes);
            }
        }

        /// <summary>
        /// Turns =XX escapes into their bytes; every other character stands for itself
        /// </summary>
        internal static byte[] DecodeQuotedPrintable(string text)
        {
            MemoryStream bytes = new MemoryStream(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int value;
                if (text[i] == '=' && i + 2 < text.Length && int.TryParse(text.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    bytes.WriteByte((byte)value);
                    i += 2;
                }
                else
                    bytes.WriteByte((byte)text[i]);
            }
            return bytes.ToArray();
        }

        private void ReadParts(string boundary)
        {
            int start = -1;
            int position = 0;
            while (position < Body.Length)
            {
                int end = Body.IndexOf('\n', position);
                int next = end == -1 ? Body.Length : end + 1;
                string line = Body.Substring(position, next - position).TrimEnd('\r', '\n').TrimEnd();
                if (line == boundary || line == boundary + "--")
                {
                    if (start != -1)
                    {
                        // The line break before the boundary belongs to the boundary.
                        int partEnd = position;
                        if (partEnd > start && Body[partEnd - 1] == '\n') partEnd--;
                        if (partEnd > start && Body[partEnd - 1] == '\r') partEnd--;
                        Parts.Add(new MimePart(Body.Substring(start, partEnd - start)));
                    }
                    if (line != boundary)
                        return;
                    start = next;
                }
                position = next;
            }
            if (start != -1 && start < Body.Length)
                Parts.Add(new MimePart(Body.Substring(start)));
        }
    }
}
