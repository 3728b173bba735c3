/*
 * Builds the DKIM canonical header and body text that is later hashed and signed. Header
 * canonicalization walks the requested header names in order and pulls each field's raw text out
 * of the message through MessageInfo offsets, applying the relaxed rules if asked. It then appends
 * the signature field with its b= value emptied and its trailing line break removed. Body
 * canonicalization takes everything from MessageInfo.BodyStartIndex and makes it end in exactly
 * one CRLF. MessageInfo must have been built from the same message string, because its offsets
 * index into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvbeDex.MailSigning.DKIM
{
    #region Public Classes

    /// <summary>
    /// Base argument set holding only the algorithm choice, which defaults to Simple.
    /// </summary>
    public class CanonicalizationArguments
    {
        public CanonicalizationAlgorithm canonicalizationAlgorithm = CanonicalizationAlgorithm.Simple;
    }
    /// <summary>
    /// Header variant: adds the ordered list of header names to sign and the text of the signature
    /// field being signed or checked.
    /// </summary>
    public class CanonicalizationArguments_Header : CanonicalizationArguments
    {
        public List<string> headerList = new List<string>();
        public string signatureFieldText = "";

        /// <summary>
        /// Replaces the list from a colon-separated value, trimming each name and dropping empty
        /// entries, so " From : To::Subject " gives From, To, Subject. Duplicates are kept on
        /// purpose: each repeat selects the next older instance of that field.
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
    public class Canonicalization
    {
        public static string Canonicalization_Header(ref string MessageText, MessageInfo messageInfo, CanonicalizationArguments_Header args)
        {
            StringBuilder sb = new StringBuilder();
            // Counts how often each name has appeared in the list so far. Keys are the names
            // exactly as written, while TryGetHeaderField compares lowercased names.
            Dictionary<string, int> currentHeaderNameCount = new Dictionary<string, int>();
            bool doRelaxedCanonicalization = (args.canonicalizationAlgorithm == CanonicalizationAlgorithm.Relaxed);

            foreach (string headerTag in args.headerList)
            {
                int instanceCount = 0;
                if (currentHeaderNameCount.ContainsKey(headerTag))
                {
                    instanceCount = currentHeaderNameCount[headerTag];
                }
                // For a list like Received:Received, the first entry asks for instance 1 (the
                // newest field) and the second for instance 2 (the next older one).
                currentHeaderNameCount[headerTag] = ++instanceCount;
                MessageHeaderFieldInfo headerFieldInfo = null;
                // A name with no matching instance adds nothing to the output.
                if (messageInfo.TryGetHeaderField(headerTag, instanceCount, out headerFieldInfo))
                {
                    string headerText = headerFieldInfo.GetRawText(ref MessageText);
                    if (doRelaxedCanonicalization)
                        sb.Append(DoRelaxedHeaderFieldCanonicalization(headerText));
                    else
                        sb.Append(headerText);
                }
            }
            // The signature field is hashed with an empty b= value.
            string sigHeaderFieldText = RemoveSignatureTag(args.signatureFieldText);
            if (doRelaxedCanonicalization)
                sigHeaderFieldText = DoRelaxedHeaderFieldCanonicalization(sigHeaderFieldText);
            
            // remove extra \r\n from signature text since it doesn't have a trailing blank line like the standard headers do
            sb.Append(sigHeaderFieldText.TrimEnd(new char[]{'\r', '\n'}));

            return sb.ToString();
        }
        /// <summary>
        /// Finds the first "b=" (any case) that really starts a tag, then removes its value up to,
        /// not including, the next ';'. For example, "bh=xyzb=; b=ABC; " rejects the "b=" inside
        /// "xyzb=" because a letter comes before it, and returns "bh=xyzb=; b=; ". The text is
        /// returned unchanged if no valid tag is found or if "b=" ends the string. With no later
        /// ';', everything after "b=" is dropped.
        /// </summary>
        private static string RemoveSignatureTag(string signatureText)
        {
            int possibleSigIndex = signatureText.IndexOf("b=", StringComparison.InvariantCultureIgnoreCase);
            while(possibleSigIndex != -1)
            {
                bool currentTagVerified = VerifySignatureTag(ref signatureText, possibleSigIndex);
                if(currentTagVerified)
                    break;
                possibleSigIndex = signatureText.IndexOf("b=", possibleSigIndex + 1, StringComparison.InvariantCultureIgnoreCase);
            }

            if (possibleSigIndex == -1 || (possibleSigIndex + 2) >= signatureText.Length)
                return signatureText;
            string beforeTagText = signatureText.Substring(0, possibleSigIndex + 2);
            string afterTagText = "";
            int endSemi = signatureText.IndexOf(';', possibleSigIndex);
            if (endSemi > 0)
                afterTagText = signatureText.Substring(endSemi);
            return String.Format("{0}{1}", beforeTagText, afterTagText);
        }
        /// <summary>
        /// Looks back from the candidate past spaces, tabs, CR and LF. It accepts only if the first
        /// other character is ';' or ':', as after "DKIM-Signature:". Reaching the start of the
        /// string counts as a rejection.
        /// </summary>
        private static bool VerifySignatureTag(ref string signatureText, int possibleIndex)
        {
            for(int x = possibleIndex - 1; x >= 0; x--)
            {
                char c = signatureText[x];
                if(c != ' ' && c != '\t' && c != '\r' && c != '\n')
                {
                    if(c == ';' || c == ':')
                        return true;
                    return false;
                }
            }
            return false;
        }
        public static string Canonicalization_Body(ref string messageText, MessageInfo messageInfo, CanonicalizationArguments args)
        {
            string bodyText = messageText.Substring(messageInfo.BodyStartIndex);
            // StringReader.ReadLine splits on CR, LF or CRLF, and each cleaned line comes back
            // ending in CRLF.
            if (args.canonicalizationAlgorithm == CanonicalizationAlgorithm.Relaxed)
            {
                StringBuilder sb = new StringBuilder();
                using (System.IO.StringReader sr = new System.IO.StringReader(bodyText))
                {
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        sb.Append(DoRelaxedWhiteSpaceCleaning(line));
                        line = sr.ReadLine();
                    }
                }
                bodyText = sb.ToString();
            }

            // All trailing CR/LF are stripped and a single CRLF is added, so an empty body
            // canonicalizes to "\r\n".
            return bodyText.TrimEnd(new char[] { '\r', '\n' }) + "\r\n";
        }

        /// <summary>
        /// Example: "Subject :  Hello\r\n  World\r\n" unfolds to "Subject :  Hello  World\r\n",
        /// collapses to "Subject : Hello World\r\n", and becomes "subject:Hello World\r\n". Text
        /// with no colon, or with a colon in first position, is returned raw.
        /// </summary>
        private static string DoRelaxedHeaderFieldCanonicalization(string rawHeaderText)
        {
            string unfoldedHeader = UnfoldHeader(rawHeaderText);
            unfoldedHeader = DoRelaxedWhiteSpaceCleaning(unfoldedHeader);
            int colon = unfoldedHeader.IndexOf(':');
            if (colon < 1)
                return rawHeaderText;
            return String.Format("{0}:{1}", unfoldedHeader.Substring(0, colon).TrimEnd(wspChars).ToLowerInvariant(), unfoldedHeader.Substring(colon + 1).TrimStart(wspChars));
        }
        /// <summary>
        /// Text without any LF is returned as it is, with no CRLF added. Otherwise every CR and LF
        /// is deleted and one CRLF is appended at the end.
        /// </summary>
        private static string UnfoldHeader(string rawHeaderText)
        {
            int start = 0;
            int end = rawHeaderText.IndexOf('\n');
            if (end == -1)
                return rawHeaderText;
            StringBuilder sb = new StringBuilder();
            while (end != -1)
            {
                sb.Append(rawHeaderText.Substring(start, end - start + 1));
                start = end + 1;
                end = rawHeaderText.IndexOf('\n', start);
                if (end >= rawHeaderText.Length - 1 || end == -1)
                {
                    sb.Append(rawHeaderText.Substring(start));
                    break;
                }
            }
            // clean it up
            return sb.ToString().Replace("\r", "").Replace("\n", "") + "\r\n";
        }
        /// <summary>
        /// Collapses each run of spaces and tabs to one space, trims trailing spaces, CR and LF,
        /// and always appends CRLF. "a \t b  " gives "a b\r\n", and an empty line gives "\r\n".
        /// </summary>
        private static string DoRelaxedWhiteSpaceCleaning(string lineToClean)
        {
            int start = 0;
            StringBuilder sb = new StringBuilder();
            int wspIndex = -1;
            while (true)
            {
                wspIndex = lineToClean.IndexOfAny(wspChars, start);
                if (wspIndex == -1)
                {
                    sb.Append(lineToClean.Substring(start));
                    break;
                }
                sb.AppendFormat("{0} ", lineToClean.Substring(start, wspIndex - start));
                start = wspIndex + 1;
                while (start < lineToClean.Length && wspChars.Contains(lineToClean[start]))
                {
                    start++;
                }
            }
            return sb.ToString().TrimEnd(new char[] { ' ', '\r', '\n' }) + "\r\n";
        }
        /// <summary>
        /// Only space and tab count as whitespace here; CR and LF are dealt with separately by the
        /// callers.
        /// </summary>
        private static char[] wspChars = new char[] { ' ', '\t' };
    }

    #endregion
}
