/*
 * Static helpers for scanning address text: they quote and unquote strings with backslash escapes
 * and find where a quoted string, atom, angle-bracketed address or nested comment ends. Each
 * end-index method takes the position where the element starts and returns the position of its
 * last character. It throws when the start character is wrong or the text ends first, so a caller
 * can resume scanning at the returned index plus one.
 */
using System;
using EvbeDex.Common.Text;

namespace EvbeDex.ZallaLio.Mime
{
    public class RFC2822Helper
    {
        public static string DeQuote(string quotedString)
        {
            // A string shorter than two characters cannot hold both quotes, so it comes back
            // unchanged.
            if (quotedString.Length < 2)
                return quotedString;

            if (quotedString[0] != '"')
                return quotedString;

            if (quotedString[quotedString.Length - 1] != '"')
                return quotedString;

            quotedString = quotedString.Substring(1, quotedString.Length - 2);

            // For example, "say \"hi\"" unwraps to: say "hi".
            return quotedString.Replace("\\\\", "\\").Replace("\\\"", "\"");
        }

        public static string EnQuote(string text)
        {
            // Text that is already wrapped in quotes is returned as it stands, and its inner
            // characters are not escaped.
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"')
                return text;

            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; a"b becomes "a\"b".
            text = text.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return string.Format("\"{0}\"", text);
        }

        public static int GetQuotedStringEndIndex(string text, int startIndex)
        {
            if (text[startIndex] != '"')
                throw new Exception("startIndex does not reference a double quote char in the text string.");

            for (int i = startIndex + 1; i < text.Length; i++)
            {
                switch (text[i])
                {
                    // Skipping the escaped character keeps \" from ending the string; for "a\"b"
                    // starting at 0, the method returns 5.
                    case '\\':
                        i++;
                        break;
                    case '"':
                        return i;
                }
            }

            throw new Exception("quoted string does not end");
        }

        public static int GetAtomEndIndex(string text, int startIndex)
        {
            for (int i = startIndex; i < text.Length; i++)
            {
                if (text[i] == ' ' || text[i] == '\t' || text[i] == ',')
                    return i - 1;
            }

            // With no delimiter, the atom runs to the end of the text.
            return text.Length - 1;
        }

        public static int GetAngledAddressEndIndex(string text, int startIndex)
        {
            if (text[startIndex] != '<')
                throw new Exception("startIndex does not reference an angle char in the text string.");

            // There is no nesting or escaping here, so the first '>' ends the address.
            for (int i = startIndex; i < text.Length; i++)
            {
                if (text[i] == '>')
                    return i;
            }
            throw new Exception("angled address does not end.");
        }

        public static int GetCommentEndIndex(string text, int startIndex)
        {
            if (text[startIndex] != '(')
                throw new Exception("startIndex does not reference a comment start character '('.");

            // Depth counter for nested comments, so in "(a (b) c)" only the final ')' brings it
            // back to zero.
            int commentCount = 1;
            for (int i = startIndex + 1; i < text.Length; i++)
            {
                switch (text[i])
                {
                    case '(':
                        commentCount++;
                        break;
                    case ')':
                        commentCount--;
                        if (commentCount == 0)
                            return i;
                        break;
                    // Parentheses inside a quoted string are jumped over and do not change the
                    // depth; an unclosed quote throws from GetQuotedStringEndIndex.
                    case '"':
                        int quotedStringEndIndex = RFC2822Helper.GetQuotedStringEndIndex(text, i);
                        i = quotedStringEndIndex;
                        break;
                }
            }
            throw new Exception("comment does not end.");
        }
    }
}
