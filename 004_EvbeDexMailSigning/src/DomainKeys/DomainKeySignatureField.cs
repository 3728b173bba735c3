using System;
using System.Linq;

namespace EvbeDex.MailSigning.DomainKeys
{
    /// <summary>
    /// Represents a DomainKeys record
    /// </summary>
    public class DomainKeySignatureField
    {

        // Not all of these, this will have to be updated as new keys are introduced.
        public KeyType keyType = KeyType.RSA;
        /// <summary>
        /// Only rsa-sha1 and rsa-sha256 are read back by SetHashAlgorithm; any other value is
        /// written into the a= tag as "unknown".
        /// </summary>
        public HashAlgorithm hashAlgorithm = HashAlgorithm.SHA1;
        /// <summary>
        /// Left at the enum default until a q= tag is parsed; GetQueryTagValue writes "dns"
        /// whatever this holds.
        /// </summary>
        public PublicKeyQueryMethod queryMethod;
        public CanonicalizationAlgorithm canonicalizationAlgorithm = CanonicalizationAlgorithm.NoFws;
        public string domain = "";
        public string selector = "";
        public string headers = "";
        /// <summary>
        /// Kept as one unfolded string; GetHeaderString folds it when writing, and
        /// RemoveFoldedWhiteSpace joins it again when reading.
        /// </summary>
        public string signatureData = "";  // b= in DomainKeys

        // This is the amount of whitespace that will be inserted between lines of the
        // folded text made of canonicalized headers
        private string fwsIndent = "        ";

        /// <summary>
        /// Get string output
        /// </summary>
        public override string ToString()
        {
            return String.Format(
@"Key Type = {0}
Hash Algorithm = {1}
Query Method = {2}
Canonicalization Algorithm = {3}
Domain = {4}
Selector = {5}
Signature Headers = {6}
Signature Data = {7}", keyType, hashAlgorithm, queryMethod, canonicalizationAlgorithm, domain, selector, headers, signatureData);
        }


        /// <summary>
        /// Get the header sting that should be written in a mail message.
        /// </summary>
        public string GetHeaderString()
        {
            // Sample:
            // DomainKey-Signature: a=rsa-sha1; d=example.com; s=selector;
            //        c=simple; q=dns; h=from; b=v2IOyl3fNbcYSJusHvKgGI1I7Vtdp8D+m5FxOv1oAA=

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("DomainKey-Signature: ");

            // Stores the a=, c=, and q= keys
            string algorithmTag = String.Format("a={0}", this.GetAlgorithmTagValue());
            string canonicalizationTag = String.Format("c={0}", this.GetCanonicalizationTagValue());
            string queryTag = String.Format("q={0}", this.GetQueryTagValue());

            // The a=, c= and q= tags share the first line, and each later line starts with
            // fwsIndent, so every CRLF is followed by whitespace and is read as a header
            // continuation.
            sb.AppendFormat(
                "{0}; {1}; {2};\r\n{3}", 
                algorithmTag, canonicalizationTag, queryTag, fwsIndent);

            // Domain and selector are trimmed and lowercased here, but LoadTagItem keeps the case
            // it reads.
            sb.AppendFormat("d={0}; s={1};\r\n{2}", 
                domain.Trim().ToLowerInvariant(), 
                selector.Trim().ToLowerInvariant(),
                fwsIndent);

            // Add "h" field if header not null. Otherwise,
            // the signature used in the MessageSigner
            // is assumed to include all headers except those
            // not allowed by the sender policy.
            if (headers.Length > 0)
            {
                // The header list is folded only at ':' separators, so a header name is never
                // split across lines.
                sb.AppendFormat("h={0};\r\n{1}",
                    MailSigningUtility.FoldHeaderValue(headers, fwsIndent, ":"), fwsIndent);
            }

            // b= is written last with no trailing ';', and the folder gets an empty separator, so
            // it may break the base64 value at any point.
            sb.AppendFormat("b={0}",
                 MailSigningUtility.FoldHeaderValue(signatureData, fwsIndent, ""));

            return sb.ToString();
        }

        /// <summary>
        /// Joins key type and hash name, for example RSA with SHA256 gives "rsa-sha256"; an
        /// unmapped part becomes "unknown", as in "unknown-sha1".
        /// </summary>
        private string GetAlgorithmTagValue()
        {
            string keyType = "unknown";
            string hashAlg = "unknown";

            switch(this.keyType)
            {
                case KeyType.RSA:
                    keyType = "rsa";
                    break;
                default:
                    break;
            }

            switch(this.hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    hashAlg = "sha1";
                    break;
                case HashAlgorithm.SHA256:
                    hashAlg = "sha256";
                    break;
                default:
                    break;
            }

            return string.Format(
                "{0}-{1}", keyType, hashAlg);
        }

        private string GetCanonicalizationTagValue()
        {
            switch (this.canonicalizationAlgorithm)
            {
                case CanonicalizationAlgorithm.NoFws:
                    return "nofws";
                case CanonicalizationAlgorithm.Simple:
                    return "simple";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Both branches return "dns", so q= is always written as dns.
        /// </summary>
        private string GetQueryTagValue()
        {
            switch (this.queryMethod)
            {
                case PublicKeyQueryMethod.Dns:
                    return "dns";
                default:
                    return "dns";
            }
        }

        /// <summary>
        /// Reads tags from a raw header with or without its "DomainKey-Signature:" name. Tags that
        /// are missing or unrecognised leave the field's current values in place.
        /// </summary>
        public void LoadFromHeaderString(string headerText)
        {
            //no need to insert a space after every '\r\n'
            string foldedText = headerText.Replace("\r", "").Replace("\n", "").Trim();

            // strip off the header name of it's included
            if (foldedText.StartsWith("DomainKey-Signature:", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                // This substring is taken from headerText (less its leading white space), not from
                // the cleaned foldedText, so line breaks stay in the tag values and
                // RemoveFoldedWhiteSpace deals with them per tag.
                foldedText = headerText.TrimStart().Substring("DomainKey-Signature:".Length);
            }

            // Load a tag items
            string[] tagItems = foldedText.Split(';');

            // Check the end of the tag item for
            // the tag value
            // DKIM-Signature: v=1; a=rsa-sha1;...
            // The "a" is the tag name and rsa-sha1
            // is the tag value
            foreach (string tagItem in tagItems)
            {
                // Tags are applied in order, so when a tag repeats the last one wins.
                LoadTagItem(tagItem);
            }
        }

        private void LoadTagItem(string tagItem)
        {
            // With no newline the tag is only trimmed. Otherwise each line is trimmed and the
            // lines are joined, so "b=abc\r\n   def" becomes "b=abcdef".
            string foldedAndTrimedTag = RemoveFoldedWhiteSpace(tagItem);

            // The minumum length a single 
            // tag item is 2
            // example: v=1
            if (foldedAndTrimedTag.Length < 2)
            {
                // An empty or one-character piece comes from a trailing ';' or stray whitespace
                // and is skipped.
                return;
            }

            // The tag name must be followed by '='.
            // Example: v=1
            if (foldedAndTrimedTag[1] != '=')
            {
                // Only one-letter tag names are accepted, so a multi-letter tag such as "bh=" is
                // skipped here.
                return;
            }

            // The tag letter is compared case-insensitively, but the value keeps its case because
            // base64 in b= depends on case.
            char tagType = foldedAndTrimedTag.ToLowerInvariant()[0];
            string tagValue = foldedAndTrimedTag.Substring(2).Trim();

            switch (tagType)
            {
                case 'a':
                    SetHashAlgorithm(tagValue);
                    break;
                case 'b':
                    signatureData = tagValue;
                    break;
                case 'c':
                    SetCanonicalizationAlgorithm(tagValue);
                    break;
                case 'd':
                    domain = tagValue;
                    break;
                case 'h':
                    headers = tagValue;
                    break;
                case 'q':
                    SetQueryMethod(tagValue);
                    break;
                case 's':
                    this.selector = tagValue;
                    break;
                default:
                    break;
            }
        }

        private void SetHashAlgorithm(string algorithmStr)
        {
            switch (algorithmStr.Trim().ToLowerInvariant())
            {
                case "rsa-sha1":
                    this.keyType = KeyType.RSA;
                    this.hashAlgorithm = HashAlgorithm.SHA1;
                    break;
                case "rsa-sha256":
                    this.keyType = KeyType.RSA;
                    this.hashAlgorithm = HashAlgorithm.SHA256;
                    break;
                default:
                    break;
            }
        }

        private void SetCanonicalizationAlgorithm(string algorithmStr)
        {
            switch (algorithmStr.Trim().ToLowerInvariant())
            {
                case "nofws":
                    this.canonicalizationAlgorithm = CanonicalizationAlgorithm.NoFws;
                    break;
                case "simple":
                    this.canonicalizationAlgorithm = CanonicalizationAlgorithm.Simple;
                    break;
                default:
                    break;
            }
        }

        private void SetQueryMethod(string queryMethodStr)
        {
            switch (queryMethodStr.Trim().ToLowerInvariant())
            {
                case "dns":
                    this.queryMethod = PublicKeyQueryMethod.Dns;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A value split across folded lines loses the whitespace around each break. Whitespace
        /// inside a line stays.
        /// </summary>
        private string RemoveFoldedWhiteSpace(string foldedValue)
        {
            if (foldedValue.Contains('\n') == false)
            {
                return foldedValue.Trim();
            }

            string[] items = foldedValue.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

            System.Text.StringBuilder tagValue = new System.Text.StringBuilder();

            foreach (string item in items)
            {
                tagValue.Append(item.Trim());
            }

            return tagValue.ToString();
        }
    }
}
