/*
 * Produces the DomainKeys canonical text of a message in one forward pass over its lines. Header
 * lines are kept or dropped according to an optional list of names, and continuation lines follow
 * the fate of their field. The first blank line switches to body mode, where every line is kept.
 * In NoFws mode all spaces, tabs, CR and LF are removed from each line; otherwise lines are kept
 * verbatim and joined with CRLF. Reading can optionally start just after the DomainKey-Signature
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace EvbeDex.MailSigning.DomainKeys
{
    #region Public Classes

    public class CanonicalizationArguments
    {
        /// <summary>
        /// When true, everything up to and including the first DomainKey-Signature field and its
        /// continuation lines is skipped.
        /// </summary>
        public bool startAfterFirstSignatureHeader = false;
        public CanonicalizationAlgorithm type;   
        /// <summary>
        /// An empty list means every header field is included.
        /// </summary>
        public List<string> headerList = new List<string>();

        /// <summary>
        /// Same colon-separated parsing as the DKIM arguments: names are trimmed, empty entries are
        /// dropped, and any earlier list is cleared.
        /// </summary>
        public void SetHeaders(string headersValueStr)
        {
            headerList.Clear();
            string[] allHeaderTags = headersValueStr.Trim().Split(':');
            foreach (string headerTag in allHeaderTags)
            {
                if (headerTag.Trim().Length > 0)
                {
                    headerList.Add(headerTag.Trim());
                }
            }
        }
    }
    public class Canonicalizer
    {
        public static string Canonicalize(ref string messageText, CanonicalizationArguments args)
        {
            // Only NoFws removes whitespace; every other algorithm value copies lines verbatim.
            bool doRelaxedCanonicalization = (args.type == CanonicalizationAlgorithm.NoFws);
            StringBuilder sb = new StringBuilder();
            Dictionary<string, int> headerFieldsToInclude = null;
            if (args.headerList.Count > 0)
            {
                // Used as a set of lowercased names; the values are never read.
                headerFieldsToInclude = new Dictionary<string, int>();
                foreach (string headerToInclude in args.headerList) 
                {
                    headerFieldsToInclude[headerToInclude.Trim().ToLowerInvariant()] = 0;
                }
            }

            bool currentlyCanonicalizingHeaders = true;
            bool currentlyIgnoringHeaderField = false;
            string wspAdjustedLine = "";
            string currentLine;
            using (StringReader sr = new StringReader(messageText))
            {
                currentLine = "";
                if (args.startAfterFirstSignatureHeader)
                    currentLine = GetFirstLineAfterSignatureHeaderField(sr);
                else
                    currentLine = sr.ReadLine();

                while (currentLine != null)
                {
                    if (currentlyCanonicalizingHeaders)
                    {
                        // Together with the "\r\n" prefix of the next line, this produces the
                        // empty separator line.
                        if (currentLine.Length == 0) // blank line signifies the end of headers
                        {
                            sb.Append("\r\n");
                            currentlyCanonicalizingHeaders = false;
                        }
                        else if (IsContinuationLine(currentLine))
                        {
                            // A continuation belongs to the last field and is dropped if that
                            // field is being ignored. In NoFws mode it is appended with no line
                            // break, so a folded field becomes one line.
                            if (!currentlyIgnoringHeaderField)
                            {
                                if (doRelaxedCanonicalization)
                                    sb.Append(wspAdjustedLine = RemoveFoldedWhiteSpace(currentLine));
                                else
                                    sb.AppendFormat("\r\n{0}", currentLine);
                            }
                        }
                        else
                        {
                            currentlyIgnoringHeaderField = false;
                            if (headerFieldsToInclude != null)
                            {
                                // A line with no colon, or with a leading colon, yields "".
                                // SetHeaders never stores "", so such lines are dropped whenever a
                                // list is given.
                                string headerFieldName = GetHeaderFieldNameFriendly(currentLine);
                                if (!headerFieldsToInclude.ContainsKey(headerFieldName))
                                    currentlyIgnoringHeaderField = true;
                            }

                            if (!currentlyIgnoringHeaderField)
                                sb.AppendFormat("\r\n{0}", (doRelaxedCanonicalization ? RemoveFoldedWhiteSpace(currentLine) : currentLine));
                        }
                    }
                    else // currently canonicalizing body
                        sb.AppendFormat("\r\n{0}", (doRelaxedCanonicalization ? RemoveFoldedWhiteSpace(currentLine) : currentLine));

                    currentLine = sr.ReadLine();
                }
            }

            // Trim removes the leading CRLF added before the first line, plus trailing blank
            // lines, and one CRLF is then added. Example: "From: a\r\n\r\nHi\r\n" becomes "From:
            // a\r\n\r\nHi\r\n".
            return sb.ToString().Trim() + "\r\n";
        }
        private static string RemoveFoldedWhiteSpace(string line)
        {
            return line.Replace("\t", "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
        }
        private static string GetHeaderFieldNameFriendly(string headerLine)
        {
            int firstColon = headerLine.IndexOf(':');
            if (firstColon <= 0)
                return "";
            return headerLine.Substring(0, firstColon).Trim().ToLowerInvariant();
        }
        /// <summary>
        /// Returns the first line after the signature field's continuation lines. If no signature
        /// field is found, it returns the blank line ending the headers, or null, so every header
        /// is skipped. The match uses the trimmed, lowercased line start.
        /// </summary>
        private static string GetFirstLineAfterSignatureHeaderField(StringReader sr)
        {
            bool signatureHeaderFound = false;
            string currentLine = sr.ReadLine();

            while (currentLine != null)
            {
                if (currentLine.Length == 0) // blank line signifies the end of headers
                    break;

                string fieldLowered = currentLine.Trim().ToLowerInvariant();
                if (!signatureHeaderFound)
                {
                    if (fieldLowered.StartsWith("domainkey-signature:"))
                    {
                        signatureHeaderFound = true;
                    }
                }
                else // need to confirm that continuation lines are really continuation lines and that they have not ended
                {
                    if (!currentLine.StartsWith(" ") && !currentLine.StartsWith("\t"))
                    {
                        break;
                    }
                }

                currentLine = sr.ReadLine();
            }
            return currentLine;
        }
        /// <summary>
        /// Only a leading space or tab marks a continuation.
        /// </summary>
        private static bool IsContinuationLine(string line)
        {
            return (line.StartsWith(" ") || line.StartsWith("\t"));
        }
    }

    #endregion
}
