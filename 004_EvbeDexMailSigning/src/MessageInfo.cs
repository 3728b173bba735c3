using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvbeDex.MailSigning
{
    #region Public Classes

    /// <summary>
    /// Parses a raw message once into header field spans and the body start offset; spans index
    /// into the same string, which must be passed back unchanged to read text.
    /// </summary>
    public class MessageInfo
    {
        public MessageHeaderFieldInfo[] HeaderFields
        {
            get { return headerFieldList.ToArray(); }
        }
        public int BodyStartIndex 
        { 
            get { return bodyStartIndex; } 
        }

        /// <summary>
        /// Stays -1 only until parsing ends; the constructor always sets it.
        /// </summary>
        private int bodyStartIndex = -1; // the index of the first character after the blank line that indicates end-of-header
        private List<MessageHeaderFieldInfo> headerFieldList = new List<MessageHeaderFieldInfo>();

        public MessageInfo(ref string messageText)
        {
            ParseMessageText(ref messageText);
        }
        public bool TryGetHeaderField(string fieldName, out MessageHeaderFieldInfo headerField)
        {
            return TryGetHeaderField(fieldName, 1, out headerField);
        }
        // returns most recent header field (by default)
        // headerFieldIndex is the 1-based index of the header for that given friendly header name in the list of all headers (e.g. 1 = most recent, 2 = 2nd most recent, etc.)
        public bool TryGetHeaderField(string fieldName, int headerFieldIndex, out MessageHeaderFieldInfo headerField)
        {            
            string fieldNameFriendly = fieldName.Trim().ToLowerInvariant();
            int currentHeaderNameIndex = 1;
            // we have to search in reverse order because we want the most recently added header for the given header name.
            for (int x = headerFieldList.Count - 1; x >= 0; x--)
            {
                // Names are stored lower-cased and trimmed, so this match ignores case.
                if (headerFieldList[x].Name == fieldNameFriendly)
                {
                    if (currentHeaderNameIndex == headerFieldIndex)
                    {
                        headerField = headerFieldList[x];
                        return true;
                    }
                    else
                        currentHeaderNameIndex++;
                }
            }
            headerField = null;
            return false;
        }
        public bool HeaderFieldExists(string fieldName)
        {
            MessageHeaderFieldInfo headerField;
            return TryGetHeaderField(fieldName, 1, out headerField);
        }
        public string ToString(ref string messageText)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("-- Header Fields -------------\r\n");
            foreach (MessageHeaderFieldInfo headerField in headerFieldList)
                sb.AppendFormat("{0}\r\n{1}--------------\r\n", headerField.Name, headerField.GetRawText(ref messageText));
            // Throws if parsing found no body start past the text, e.g. when the message ends
            // without a blank line and the index is the last character.
            sb.AppendFormat("\r\n-- Body ---------------\r\n{0}", messageText.Substring(bodyStartIndex));
            return sb.ToString();
        }

        /// <summary>
        /// Records the start offset of each field; a field's text runs from its start to the next
        /// field's start, so it keeps its continuation lines and its CRLF.
        /// </summary>
        private void ParseMessageText(ref string messageText)
        {
            List<int> headerFieldStartIndices = new List<int>();
            int bodyTextStartIndex = 0;
            int lastFieldStartIndex = 0;
            int currentLineStartIndex = 0;
            MessageInfoParseLineType lineType;
            
            while (true)
            {
                currentLineStartIndex = GetNextLineInfo(ref messageText, currentLineStartIndex, out lineType);

                if (lineType == MessageInfoParseLineType.Continuation)
                {
                    // Continuation lines only move the pending start forward; since the recorded
                    // start is the previous one, the field still spans from its first line.
                    lastFieldStartIndex = currentLineStartIndex;
                }
                else if (lineType == MessageInfoParseLineType.NewHeaderField)
                {
                    // The first entry recorded is 0, the start of the first line.
                    headerFieldStartIndices.Add(lastFieldStartIndex);
                    lastFieldStartIndex = currentLineStartIndex;
                }
                else if (lineType == MessageInfoParseLineType.EndOfHeader)
                {
                    // The last field ends where the blank line begins, so the blank line belongs
                    // to neither header nor body.
                    bodyTextStartIndex = lastFieldStartIndex;
                    bodyStartIndex = currentLineStartIndex;
                    break;
                }
                else if (lineType == MessageInfoParseLineType.EndOfFile)
                {
                    // there can be an invalid message without the blank line separator.  in that case, just consider everything to be the header
                    bodyTextStartIndex = currentLineStartIndex;
                    bodyStartIndex = currentLineStartIndex;
                    break;
                }
            }

            // Items without a colon are dropped in AddHeaderFieldItem. A message that is empty or
            // starts with the blank line records no start, and so has no header fields.
            for (int x = 1; x < headerFieldStartIndices.Count; x++)
            {
                AddHeaderFieldItem(ref messageText, headerFieldStartIndices[x - 1], headerFieldStartIndices[x]);
            }
            int lastIndex = headerFieldStartIndices.Count - 1;
            if (lastIndex >= 0)
                AddHeaderFieldItem(ref messageText, headerFieldStartIndices[lastIndex], bodyTextStartIndex);
        }
        // returns: next line start index
        private int GetNextLineInfo(ref string messageText, int lineStartIndex, out MessageInfoParseLineType lineType)
        {
            if (lineStartIndex >= messageText.Length)
            {
                lineType = MessageInfoParseLineType.EndOfFile;
                return lineStartIndex;
            }

            int nextLineStartIndex = messageText.IndexOf('\n', lineStartIndex);
            if (nextLineStartIndex == -1)
            {
                // no more newlines
                lineType = MessageInfoParseLineType.EndOfFile;
                // Returns the last character's index, not the length, so the final line without a
                // newline is cut one character short.
                return messageText.Length - 1;
            }
            // A line of two characters or less counts as blank, e.g. "\r\n", "\n" or a single
            // character plus its newline.
            if ((nextLineStartIndex - lineStartIndex) <= 2) // blank lines sometimes only have \n on them. not sure why it is like this; but whatever we will check for it
                lineType = MessageInfoParseLineType.EndOfHeader;
            else if (messageText[lineStartIndex] == ' ' || messageText[lineStartIndex] == '\t') // tab or space indicates continuation lines
                lineType = MessageInfoParseLineType.Continuation;
            else
                lineType = MessageInfoParseLineType.NewHeaderField; // else we have found a header
            // The line type describes the line at lineStartIndex, while the returned index is the
            // start of the following line.
            return nextLineStartIndex + 1; // plus 1 for the \n
        }
        private void AddHeaderFieldItem(ref string messageText, int startIndex, int nextLineStartIndex)
        {
            int length = nextLineStartIndex - startIndex;
            string fieldName = GetFieldNameFriendly(ref messageText, startIndex, length);
            if (fieldName.Length > 0)
                headerFieldList.Add(new MessageHeaderFieldInfo(fieldName, startIndex, length));
        }
        /// <summary>
        /// The colon is looked for only inside this field's span, so a colon in a later field is
        /// never used.
        /// </summary>
        private string GetFieldNameFriendly(ref string messageText, int startIndex, int fieldLength)
        {
            int firstColon = messageText.IndexOf(':', startIndex, fieldLength);
            if (firstColon == -1)
                return "";
            return messageText.Substring(startIndex, firstColon - startIndex).Trim().ToLowerInvariant();
        }
        
        public enum MessageInfoParseLineType { NewHeaderField, Continuation, EndOfHeader, EndOfFile };
    }

    #endregion
}
