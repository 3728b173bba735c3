/*
 * Turns message text into the body forms a MIME message can carry. GetBestEncoding picks 7-bit for
 * text that survives an ASCII round trip and quoted-printable for anything else. The three Encode
 * methods produce quoted-printable, 8-bit or wrapped 7-bit text. The quoted-printable and 7-bit
 * paths both wrap at the shared LineLength, and every method is static, keeping no state between
 * calls.
 */
using System;
using System.Text;

namespace EvbeDex.Common.MIME
{
    public class MimeEncoder
    {
        /// <summary>
        /// Maximum output line length for both quoted-printable and 7-bit wrapping; it is a static
        /// field, so changing it affects every later call in the process.
        /// </summary>
        public static int LineLength = 76;

        /// <summary>
        /// Returns the most lightweight transfer encoding given the input.
        /// </summary>
        /// <param name="input">input string</param>
        /// <returns>7bit if it is a valid ASCII string, QP if not.</returns>
        public static MIMETransferEncoding GetBestEncoding(string input)
        {
            // Encoding.ASCII replaces every non-ASCII character with '?', so the round trip gives
            // back an equal string only when all characters are below 128; "naïve" comes back as
            // "na?ve" and selects QP.
            if (input == Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(input)))
            {
                return MIMETransferEncoding.SevenBit;
            }
            else
            {
                return MIMETransferEncoding.QP;
            }

        }

        /// <summary>
        /// Encodes a string into quoted-printable format.
        /// </summary>
        /// <param name="input">String to encode</param>
        /// <param name="encoding">encoding to use.</param>
        /// <returns>Quoted-printable string.</returns>
        public static string EncodeToQuotedPrintable(string input, Encoding encoding)
        {
            // A capacity of three output characters per input character covers input in which
            // every character becomes one =XX triple.
            StringBuilder builder = new StringBuilder(input.Length * 3);
            StringBuilder line = new StringBuilder(80);
            // Limit for the current output line; it is reset to LineLength after every hard or
            // soft break and never otherwise changed.
            int Length = LineLength;
            char[] newlines = new char[1];
            foreach (char c in input)
            {
                newlines[0] = c;
                // Each character is encoded on its own, so a character that takes two bytes in the
                // chosen encoding becomes two escaped triples, six characters in all.
                byte[] buffer = encoding.GetBytes(newlines);
                string tmp = "";
                // A line feed ends the output line with a hard CRLF, and a carriage return
                // produces nothing, so both LF and CRLF input become one CRLF.
                if (c == '\n')
                {
                    builder.Append(line.ToString());
                    builder.Append("\r\n");
                    line.Length = 0;
                    Length = LineLength;
                }
                else if (c != '\r')
                {
                    foreach (byte b in buffer)
                    {
                        // Bytes 33–126 except 61 ('='), plus space and tab, pass through as they
                        // are; everything else, '=' included, becomes '=' and two uppercase hex
                        // digits, so byte 61 turns into "=3D".
                        if ((b >= 33 && b <= 60) || (b >= 62 && b <= 126) || b == 32 || b == 9)
                        {
                            tmp += (char)b;
                        }
                        else
                        {
                            tmp += "=" + b.ToString("X2");
                        }
                    }
                }

                // The extra 1 keeps room for the '=' of a soft break. With LineLength 76, a
                // 73-character line cannot take a 3-character triple (73 + 3 + 1 = 77), so the
                // line is closed with '=' and CRLF first, and a triple is never split across
                // lines.
                if (line.Length + tmp.Length + 1 > Length)
                {
                    builder.Append(line.ToString());
                    builder.Append("=\r\n");
                    line.Length = 0;
                    Length = LineLength;
                }
                line.Append(tmp);
            }
            // The last line gets no trailing break.
            if (line.Length > 0)
            {
                builder.Append(line.ToString());
            }
                return builder.ToString();
           
        }

        /// <summary>
        /// Returns encoded raw nonprintable chars if present.
        /// </summary>
        public static string EncodeTo8Bit(Encoding encoding, string inputString)
        {
            // The bytes of the requested encoding are read back as text through Encoding.Default,
            // so the returned string carries those bytes rather than the original characters.
            Byte[] encodedBytes = encoding.GetBytes(inputString);
            return Encoding.Default.GetString(encodedBytes);
        }

        /// <summary>
        /// Encodes a string into 7-bit form.
        /// </summary>
        /// <param name="inputString">String to encode.</param>
        public static string EncodeTo7Bit(string inputString)
        {
            // Non-ASCII characters become '?' here, so the rest of the method works on ASCII only.
            string compatibleString = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(inputString));
            StringBuilder builder = new StringBuilder(compatibleString.Length * 2);
            int currentLineLength = 0;
            // lastSpace holds the index just after the most recent space on the current line, or
            // -1 when there is none; start is where the not-yet-copied text begins.
            int lastSpace = -1;
            int start = 0;
            for (int i = 0; i < compatibleString.Length; i++)
            {
                char c = compatibleString[i];
                // A break is due once the line already holds LineLength characters before the
                // current one is counted. With no space seen, the text is cut hard at i. Otherwise
                // it is cut after the last space, which stays on the old line, and the characters
                // after it count toward the new line: a space at index 69 of a 76-character line
                // leaves 76 - 70 = 6 counted.
                if (currentLineLength > LineLength - 1)
                {
                    if (lastSpace == -1)
                    {
                        builder.Append(compatibleString.Substring(start, i - start));
                        builder.Append("\r\n");
                        currentLineLength = 0;
                        start = i;
                    }
                    else
                    {
                        builder.Append(compatibleString.Substring(start, lastSpace - start));
                        builder.Append("\r\n");
                        currentLineLength = i - lastSpace;
                        start = lastSpace;
                    }
                    lastSpace = -1;
                }

                switch (c)
                {
                    // The text before the line feed is copied, and start stays on the line feed,
                    // so the feed itself goes out at the front of the next copied piece; no CRLF
                    // is added here.
                    case '\n':
                        builder.Append(compatibleString.Substring(start, i - start));
                        currentLineLength = 0;
                        start = i;
                        lastSpace = -1;
                        break;
                    case ' ':
                        currentLineLength++;
                        lastSpace = i + 1;
                        break;
                    default:
                        currentLineLength++;
                        break;
                }
            }
            builder.Append(compatibleString.Substring(start, compatibleString.Length - start));
            return builder.ToString();

        }
    }
}
