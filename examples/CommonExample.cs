/*
 * Builds a multipart/alternative message with a plain text part and an HTML part and writes it to
 * the console as MimeMessageCreator renders it.
 */
using System;
using EvbeDex.Common.MIME;
using EvbeDex.Common.Text;

namespace Examples
{
    /// <summary>A multipart message with plain and HTML parts and a non-ASCII sender name.</summary>
    public static class CommonExample
    {
        public static void Run(string[] args)
        {
            MimeMessageCreator message = new MimeMessageCreator("multipart", "alternative");
            // The friendly name has non-ASCII letters, so the encoded form is used, with the code
            // page passed as the argument.
            message.From = new EmailAddress { FriendlyName = "Zoë Ångström", Address = "zoe@example.com" }.FormatWithBracketsEncoded(65001);
            message.To = new EmailAddress { Address = "bob@example.com" }.FormatWithBrackets;
            message.Subject = "Quarterly report";
            // The r format labels the time GMT without converting it, so the time must already be
            // UTC.
            message.Date = DateTime.UtcNow.ToString("r");
            message.Parts.Add(new MimePart("text", "plain") { Body = "The report is ready." });
            message.Parts.Add(new MimePart("text", "html") { Body = "<p>The report is <b>ready</b> – café at ten.</p>" });
            Console.Write(message.ToString());
        }
    }
}
