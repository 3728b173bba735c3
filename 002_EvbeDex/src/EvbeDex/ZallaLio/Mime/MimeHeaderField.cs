/*
 * Adds two MIME views to a parsed header field. For fields whose name starts with Content-, the
 * constructor splits the unfolded value at semicolons outside quotes and keeps each later
 * name=value piece as a parameter for GetParameter. DecodedValue decodes the encoded words of the
 * value and leaves malformed ones as they were.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using EvbeDex.Common.Text;

namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// A header field of a MIME message, with its RFC 2047 decoded value and, for the Content-
    /// fields, its parameters.
    /// </summary>
    public class MimeHeaderField : RFC2822HeaderField
    {
        private static readonly Regex encodedWord = new Regex(@"=\?[^?\s]+\?[bBqQ]\?[^?\s]*\?=");
        /// <summary>
        /// Drops whitespace only where one encoded word is followed by another, as the lookahead
        /// requires.
        /// </summary>
        private static readonly Regex spaceBetweenWords = new Regex(@"(=\?[^?\s]+\?[bBqQ]\?[^?\s]*\?=)\s+(?==\?)");

        public MimeHeaderFieldParameterCollection ParameterList = new MimeHeaderFieldParameterCollection();

        public MimeHeaderField(string rawText) : base(rawText)
        {
            if (!name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                return;
            string[] pieces = SplitOutsideQuotes(UnfoldedValue);
            // Piece 0, such as text/plain, is the main value and is skipped; a piece with nothing
            // before '=', or with no '=', is ignored.
            for (int i = 1; i < pieces.Length; i++)
            {
                int equals = pieces[i].IndexOf('=');
                if (equals > 0)
                    ParameterList.Add(new MimeHeaderFieldParameter(pieces[i].Substring(0, equals).Trim(), RFC2822Helper.DeQuote(pieces[i].Substring(equals + 1).Trim())));
            }
        }

        /// <summary>
        /// The unfolded value with its encoded words decoded
        /// </summary>
        public string DecodedValue
        {
            get
            {
                string unfolded = spaceBetweenWords.Replace(UnfoldedValue, "$1");
                return encodedWord.Replace(unfolded, m => Decode(m.Value));
            }
        }

        /// <summary>
        /// The value of the named parameter, or "" when the field has none
        /// </summary>
        public string GetParameter(string parameterName)
        {
            // Names match case-insensitively and the first duplicate wins; a missing parameter and
            // an empty one both give the empty string.
            foreach (MimeHeaderFieldParameter parameter in ParameterList)
                if (string.Equals(parameter.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                    return parameter.Value;
            return string.Empty;
        }

        private static string Decode(string text)
        {
            try
            {
                Word word = Word.Parse(text);
                if (word.Encoding == null)
                    return text;
                // Any subtype but B is taken as Q, whose '_' stands for a space and is replaced
                // before quoted-printable decoding.
                if (word.SubType == EncodingSubtype.B)
                    return word.Encoding.GetString(Convert.FromBase64String(word.Text));
                return word.Encoding.GetString(MimePart.DecodeQuotedPrintable(word.Text.Replace('_', ' ')));
            }
            catch (Exception)
            {
                return text;
            }
        }

        private static string[] SplitOutsideQuotes(string value)
        {
            StringBuilder current = new StringBuilder();
            System.Collections.Generic.List<string> pieces = new System.Collections.Generic.List<string>();
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Inside quotes a backslash and the next character are copied as a pair, so an
                // escaped quote neither toggles quoted nor splits the value.
                if (c == '\\' && quoted && i + 1 < value.Length)
                    current.Append(c).Append(value[++i]);
                else if (c == ';' && !quoted)
                {
                    pieces.Add(current.ToString());
                    current.Length = 0;
                }
                else
                {
                    if (c == '"')
                        quoted = !quoted;
                    current.Append(c);
                }
            }
            // The last piece is always added, so an empty value gives one empty piece.
            pieces.Add(current.ToString());
            return pieces.ToArray();
        }
    }
}
