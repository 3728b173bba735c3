using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvbeDex.Common.Text;
using EvbeDex.ZallaLio.Mime;

namespace EvbeDex.Spam.SpamAssassin
{
    /// <summary>
    /// The text of one part in the forms the body rules test: the HTML as sent (empty for a plain
    /// part) and the plain text.
    /// </summary>
    public class TextPartStrings
    {
        public string HtmlText = string.Empty;
        public string PlainText = string.Empty;
    }

    /// <summary>
    /// A message as the rules see it, read with the ZallaLio MIME reader: its raw header and
    /// body, header fields by name, sender, parts, text parts and URIs.
    /// </summary>
    public class MessageContext
    {
        private static readonly Regex uriPattern = new Regex(@"(?:https?://|www\.)[^\s""'<>()]+", RegexOptions.IgnoreCase);

        public MimeHeader Header { get; private set; }
        public string RawHeaderText { get; private set; }
        public string RawBody { get; private set; }
        /// <summary>Lower-case field name to the indexes of its fields in Header.Fields</summary>
        public Dictionary<string, List<int>> HeaderFieldMap { get; private set; }
        public EmailAddress FromAddress { get; private set; }
        /// <summary>Every part of the message, the message itself first, in reading order</summary>
        public List<MimePart> LinearParts { get; private set; }
        public Dictionary<MimePart, TextPartStrings> KnownTextPartStrings { get; private set; }
        public List<string> MessageUris { get; private set; }

        public MessageContext(string messagePath) : this(new MimeReader(messagePath).Message)
        {
        }

        public MessageContext(MimePart message)
        {
            Header = message.Header;
            RawHeaderText = message.RawHeaderText;
            RawBody = message.Body;
            HeaderFieldMap = new Dictionary<string, List<int>>();
            for (int i = 0; i < Header.Fields.Count; i++)
            {
                string name = Header.Fields[i].Name.ToLowerInvariant();
                if (!HeaderFieldMap.ContainsKey(name))
                    HeaderFieldMap[name] = new List<int>();
                HeaderFieldMap[name].Add(i);
            }
            MimeHeaderField from = Header.GetField("From");
            if (from != null)
                FromAddress = new Weldatia.Net.Mime.EmailAddress { Text = from.DecodedValue };

            LinearParts = new List<MimePart>();
            KnownTextPartStrings = new Dictionary<MimePart, TextPartStrings>();
            MessageUris = new List<string>();
            AddParts(message);
        }

        private void AddParts(MimePart part)
        {
            LinearParts.Add(part);
            foreach (MimePart child in part.Parts)
                AddParts(child);
            if (part.Parts.Count > 0 || !part.ContentType.StartsWith("text/"))
                return;
            TextPartStrings strings = new TextPartStrings();
            string text = part.DecodedBody;
            if (part.ContentType == "text/html")
            {
                strings.HtmlText = text;
                strings.PlainText = HtmlConverter.HtmlToPlainText(text);
            }
            else
                strings.PlainText = text;
            KnownTextPartStrings[part] = strings;
            foreach (Match uri in uriPattern.Matches(text))
                if (!MessageUris.Contains(uri.Value))
                    MessageUris.Add(uri.Value);
        }
    }
}
