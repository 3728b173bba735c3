using System;
using System.Text.RegularExpressions;
using EvbeDex.Common.Text;

namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// The header block of a message or of one of its parts
    /// </summary>
    public class MimeHeader
    {
        private static readonly Regex ipv4 = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b");
        private static readonly Regex bracketedIpv4 = new Regex(@"\[(" + ipv4 + @")\]");

        public MimeHeaderFieldCollection Fields = new MimeHeaderFieldCollection();

        /// <summary>
        /// The first field of that name, ignoring case
        /// </summary>
        public MimeHeaderField GetField(string name)
        {
            foreach (MimeHeaderField field in Fields)
                if (string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase))
                    return field;
            return null;
        }

        /// <summary>
        /// The unfolded value of the first field of that name, or "" when there is none
        /// </summary>
        public string this[string name]
        {
            get
            {
                MimeHeaderField field = GetField(name);
                return field == null ? string.Empty : field.UnfoldedValue;
            }
        }

        /// <summary>
        /// The envelope sender's address from Return-Path, or "" when it is absent or empty
        /// </summary>
        public string ReturnPath
        {
            get { return EmailParser.GetEmailAddress(this["Return-Path"]); }
        }

        /// <summary>
        /// The address the message came from, as the topmost Received field records it
        /// </summary>
        public string SendersIP
        {
            get { return GetSendersIP(); }
        }

        /// <summary>
        /// The connecting IPv4 address of the topmost Received field (the one in brackets when
        /// there is one), or "" when it names none
        /// </summary>
        public string GetSendersIP()
        {
            string received = this["Received"];
            int by = received.IndexOf(" by ", StringComparison.OrdinalIgnoreCase);
            string from = by == -1 ? received : received.Substring(0, by);
            Match bracketed = bracketedIpv4.Match(from);
            if (bracketed.Success)
                return bracketed.Groups[1].Value;
            Match any = ipv4.Match(from);
            return any.Success ? any.Value : string.Empty;
        }
    }
}
