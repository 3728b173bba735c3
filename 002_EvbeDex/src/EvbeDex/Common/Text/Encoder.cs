using System;
using System.Text;

namespace EvbeDex.Common.Text
{
    /// <summary>
    /// Encodes header text as RFC 2047 encoded words.
    /// </summary>
    public class Encoder
    {
        /// <summary>
        /// Longest encoded word that RFC 2047 allows
        /// </summary>
        private const int MaxWordLength = 75;

        /// <summary>
        /// Returns ASCII text unchanged; other text becomes base64 encoded words in the codepage's
        /// charset, split at character boundaries and folded onto continuation lines. The header
        /// name shortens the first word, so that the first line stays within 76 characters.
        /// </summary>
        public static EncodedResult EncodeHeaderString(string text, int codepage, string headerName)
        {
            EncodedResult result = new EncodedResult();
            result.encoding = Encoding.GetEncoding(codepage);
            bool ascii = true;
            foreach (char c in text)
                if (c < 0x20 || c > 0x7e)
                    ascii = false;
            if (ascii)
            {
                result.text = text;
                result.transferEncoding = EncodedResult.TransferEncodings.None;
                return result;
            }

            string prefix = "=?" + result.encoding.WebName + "?B?";
            StringBuilder words = new StringBuilder();
            int room = MaxWordLength - (headerName.Length > 0 ? headerName.Length + 2 : 0);
            int start = 0;
            while (start < text.Length)
            {
                // Take as many characters as fit, never splitting a surrogate pair.
                int length = 1;
                while (start + length < text.Length
                    && prefix.Length + 2 + Base64Length(result.encoding.GetByteCount(text.Substring(start, length + 1))) <= room)
                    length++;
                if (start + length < text.Length && char.IsHighSurrogate(text[start + length - 1]))
                    length++;
                if (words.Length > 0)
                    words.Append("\r\n ");
                words.Append(prefix).Append(Convert.ToBase64String(result.encoding.GetBytes(text.Substring(start, length)))).Append("?=");
                start += length;
                room = MaxWordLength;
            }
            result.text = words.ToString();
            result.transferEncoding = EncodedResult.TransferEncodings.Base64;
            return result;
        }

        private static int Base64Length(int bytes)
        {
            return (bytes + 2) / 3 * 4;
        }
    }
}
