/*
 * Holds the tags of one DKIM-Signature header field and converts between these fields and header
 * text. GetHeaderString writes the field in a fixed tag order with folded lines, leaving out t=,
 * x=, i=, l= and h= when they are unset. LoadFromHeaderString splits text at each ';' and passes
 * every piece to LoadTagItem, which sets the matching field and ignores unknown tags. Parsing
 * never resets fields, so tags that are absent keep their earlier values. Dates are whole seconds
 * since 1970 in both directions.
 */
using System;
using System.Linq;
using System.Text;

namespace EvbeDex.MailSigning.DKIM
{
    #region Public Classes

    public class DkimSignatureField
    {
        public KeyType keyType = KeyType.RSA;
        public HashAlgorithm hashAlgorithm = HashAlgorithm.SHA256;
        /// <summary>
        /// Set only when a q=dns tag is parsed; GetHeaderString never writes it.
        /// </summary>
        public PublicKeyQueryMethod queryMethod;
        public CanonicalizationAlgorithm canonicalizationAlgorithm_Header = CanonicalizationAlgorithm.Simple;
        public CanonicalizationAlgorithm canonicalizationAlgorithm_Body = CanonicalizationAlgorithm.Simple;
        public string domain = "";
        public string selector = "";
        public string headers = "";
        public string signature = "";
        public string bodyHash = "";
        public string version = "1";
        public string identity = "";
        /// <summary>
        /// -1 means no l= tag; zero or above is written out.
        /// </summary>
        public long bodyLength = -1;
        /// <summary>
        /// DateTime.MinValue means the t= tag is absent; the same convention applies to expiration.
        /// </summary>
        public DateTime timeStamp = DateTime.MinValue;
        public DateTime expiration = DateTime.MinValue;

        /// <summary>
        /// Eight spaces that begin every folded continuation line of the generated field.
        /// </summary>
        private string fwsIndent = "        ";
        /// <summary>
        /// Unix epoch with Kind Unspecified, used as the zero point for t= and x=.
        /// </summary>
        private DateTime baseDate = new DateTime(1970, 1, 1);

        /// <summary>
        /// Tag order is v, t, x, a, c, then a line break, d, s, i, l, another line break, then h,
        /// bh and b. v=1 is written literally, whatever the version field holds. b= comes last with
        /// no trailing ';', so an empty signature leaves the text ending in "b=".
        /// </summary>
        public string GetHeaderString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("DKIM-Signature: v=1; ");

            if (timeStamp != DateTime.MinValue)
                sb.AppendFormat("t={0}; ", GetDateTagValue(timeStamp));
            if (expiration != DateTime.MinValue)
                sb.AppendFormat("x={0}; ", GetDateTagValue(expiration));

            string aTag = String.Format("a={0}", GetAlgorithmTagValue());
            string cTag = String.Format("c={0}", GetCanonicalizationTagValue());

            sb.AppendFormat("{0}; {1};\r\n{2}", aTag, cTag, fwsIndent);
            // Domain and selector are trimmed and lowercased; identity is written exactly as
            // stored.
            sb.AppendFormat("d={0}; s={1};", domain.Trim().ToLowerInvariant(), selector.Trim().ToLowerInvariant());

            if (identity.Length > 0) // Defaults to "@domain" if empty
                sb.AppendFormat(" i={0};", identity);

            if (bodyLength >= 0) // Defaults to "entire body and no suffix" if empty
                sb.AppendFormat(" l={0};", bodyLength);

            sb.AppendFormat("\r\n{0}", fwsIndent);

            if (headers.Length > 0)
                sb.AppendFormat("h={0};\r\n{1}", MailSigningUtility.FoldHeaderValue(headers, fwsIndent, ":"), fwsIndent);

            // bh and b have no fold character, so they break every 65 characters.
            sb.AppendFormat("bh={0};\r\n{1}", MailSigningUtility.FoldHeaderValue(bodyHash, fwsIndent, ""), fwsIndent);
            sb.AppendFormat("b={0}", MailSigningUtility.FoldHeaderValue(signature, fwsIndent, ""));

            return sb.ToString();
        }
        /// <summary>
        /// Example: 1970-01-02 00:00 UTC gives "86400"; the cast to long drops any fraction of a
        /// second.
        /// </summary>
        private string GetDateTagValue(DateTime date)
        {
            // Whole seconds since 1970 UTC, written with the invariant culture; a local time is
            // turned into UTC first.
            DateTime utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
            return ((long)(utc - baseDate).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A key type or hash that is not mapped keeps "unknown", as in "rsa-unknown".
        /// </summary>
        private string GetAlgorithmTagValue()
        {
            string keyString = "unknown";
            string hashString = "unknown";

            switch (keyType)
            {
                case KeyType.RSA:
                    keyString = "rsa";
                    break;
            }

            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    hashString = "sha1";
                    break;
                case HashAlgorithm.SHA256:
                    hashString = "sha256";
                    break;
            }

            return String.Format("{0}-{1}", keyString, hashString);
        }
        /// <summary>
        /// Defaults are simple/simple; each half is mapped on its own.
        /// </summary>
        private string GetCanonicalizationTagValue()
        {
            string headerString = "simple";
            string bodyString = "simple";

            switch (canonicalizationAlgorithm_Header)
            {
                case CanonicalizationAlgorithm.Relaxed:
                    headerString = "relaxed";
                    break;
                case CanonicalizationAlgorithm.Simple:
                    headerString = "simple";
                    break;
            }

            switch (canonicalizationAlgorithm_Body)
            {
                case CanonicalizationAlgorithm.Relaxed:
                    bodyString = "relaxed";
                    break;
                case CanonicalizationAlgorithm.Simple:
                    bodyString = "simple";
                    break;
            }

            return String.Format("{0}/{1}", headerString, bodyString);
        }
        /// <summary>
        /// CR and LF are removed before the "DKIM-Signature:" name is detected case-insensitively;
        /// the name is then cut off by its 15-character length. Each piece between semicolons is
        /// parsed separately.
        /// </summary>
        public void LoadFromHeaderString(string headerText)
        {
            string dkimHeader = headerText.Replace("\r", "").Replace("\n", "").Trim();
            if(dkimHeader.StartsWith("DKIM-Signature:", StringComparison.InvariantCultureIgnoreCase))
                dkimHeader = headerText.TrimStart().Substring(15);
            string[] dkimHeaderTags = dkimHeader.Split(';');
            foreach (string tagItem in dkimHeaderTags)
            {
                LoadTagItem(tagItem);
            }
        }
        /// <summary>
        /// Example: " bh = abc\r\n def" unfolds to "bh = abcdef" and sets bodyHash to "abcdef". The
        /// split happens at the first '=', so base64 padding in the value survives. Pieces shorter
        /// than two characters, or with no '=', are skipped.
        /// </summary>
        private void LoadTagItem(string tagItem)
        {
            string cleanedTagItem = RemoveFoldedWhiteSpace(tagItem);
            int index = cleanedTagItem.IndexOf('=');
            if (cleanedTagItem.Length <= 1 || index == -1)
                return;
            string tagName = cleanedTagItem.Substring(0, index).Trim().ToLowerInvariant();
            string tagValue = cleanedTagItem.Substring(index + 1).Trim();
            switch (tagName)
            {
                case "a": // Hash algorithm
                    SetHashAlgorithm(tagValue);
                    break;
                case "b": // Signature
                    signature = tagValue;
                    break;
                case "bh":
                    bodyHash = tagValue;
                    break;
                case "c": // Canonicalization
                    SetCanonicalizationAlgorithm(tagValue);
                    break;
                case "d": // Domain
                    domain = tagValue;
                    break;
                case "h": // Headers
                    headers = tagValue;
                    break;
                case "i": // Identity
                    identity = tagValue;
                    break;
                case "l": // Body length
                    bodyLength = GetLongValue(tagValue);
                    break;
                case "q": // Method 
                    SetQueryMethod(tagValue);
                    break;
                case "s": // Selector 
                    selector = tagValue;
                    break;
                case "t": // Time 
                    timeStamp = GetDateValue(tagValue);
                    break;
                case "v": // Version
                    version = tagValue;
                    break;
                case "x": // Expiration 
                    expiration = GetDateValue(tagValue);
                    break;
            }
        }
        /// <summary>
        /// Text that cannot be parsed, or that overflows a long, gives 0.
        /// </summary>
        private long GetLongValue(string tagValue)
        {
            long value = 0;
            try
            {
                value = long.Parse(tagValue);
            }
            catch { value = 0; }
            return value;
        }
        /// <summary>
        /// 0, including unparseable text, maps to MinValue, which means absent. "86400" gives
        /// 1970-01-02 00:00:00.
        /// </summary>
        private DateTime GetDateValue(string tagValue)
        {
            long lValue = GetLongValue(tagValue);
            if (lValue == 0)
                return DateTime.MinValue;
            return baseDate.AddSeconds(lValue);
        }
        /// <summary>
        /// "relaxed/simple" sets header Relaxed and body Simple. A lone "relaxed" changes only the
        /// header, and unrecognized names leave the current values untouched.
        /// </summary>
        private void SetCanonicalizationAlgorithm(string tagValue)
        {
            string[] algs = tagValue.Split('/');
            string headerAlg = algs[0].Trim().ToLowerInvariant();
            string bodyAlg = (algs.Length > 1 ? algs[1].Trim().ToLowerInvariant() : "");

            switch (headerAlg)
            {
                case "relaxed":
                    canonicalizationAlgorithm_Header = CanonicalizationAlgorithm.Relaxed;
                    break;
                case "simple":
                    canonicalizationAlgorithm_Header = CanonicalizationAlgorithm.Simple;
                    break;
            }

            switch (bodyAlg)
            {
                case "relaxed":
                    canonicalizationAlgorithm_Body = CanonicalizationAlgorithm.Relaxed;
                    break;
                case "simple":
                    canonicalizationAlgorithm_Body = CanonicalizationAlgorithm.Simple;
                    break;
            }
        }
        /// <summary>
        /// Only "dns" is recognized; anything else leaves queryMethod as it was.
        /// </summary>
        private void SetQueryMethod(string queryMethodStr)
        {
            switch (queryMethodStr.Trim().ToLowerInvariant())
            {
                case "dns":
                    queryMethod = PublicKeyQueryMethod.Dns;
                    break;
            }
        }
        /// <summary>
        /// Only rsa-sha1 and rsa-sha256 are recognized; other values leave keyType and
        /// hashAlgorithm unchanged.
        /// </summary>
        private void SetHashAlgorithm(string algorithmStr)
        {
            switch (algorithmStr.Trim().ToLowerInvariant())
            {
                case "rsa-sha1":
                    keyType = KeyType.RSA;
                    hashAlgorithm = HashAlgorithm.SHA1;
                    break;
                case "rsa-sha256":
                    keyType = KeyType.RSA;
                    hashAlgorithm = HashAlgorithm.SHA256;
                    break;
            }
        }
        /// <summary>
        /// Single-line text is just trimmed. Folded text has CRLF and lone CR turned into LF, and
        /// then each line is trimmed and joined with nothing between. Whitespace at fold points
        /// therefore vanishes, while spaces inside a line stay.
        /// </summary>
        private string RemoveFoldedWhiteSpace(string foldedValue)
        {
            if (!foldedValue.Contains('\n'))
                return foldedValue.Trim();
            string cleanedValue = foldedValue.Replace("\r\n", "\n").Replace("\r", "\n");
            StringBuilder sb = new StringBuilder();
            string[] lines = cleanedValue.Split('\n');
            foreach(string line in lines)
            {
                sb.Append(line.Trim());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Every public field is copied; all are value types or immutable strings, so changing the
        /// copy does not affect this instance.
        /// </summary>
        public DkimSignatureField Copy()
        {
            DkimSignatureField copiedField = new DkimSignatureField();
            copiedField.keyType = keyType;
            copiedField.hashAlgorithm = hashAlgorithm;
            copiedField.queryMethod = queryMethod;
            copiedField.canonicalizationAlgorithm_Header = canonicalizationAlgorithm_Header;
            copiedField.canonicalizationAlgorithm_Body = canonicalizationAlgorithm_Body;
            copiedField.domain = domain;
            copiedField.selector = selector;
            copiedField.headers = headers;
            copiedField.signature = signature;
            copiedField.bodyHash = bodyHash;
            copiedField.version = version;
            copiedField.identity = identity;
            copiedField.bodyLength = bodyLength;
            copiedField.timeStamp = timeStamp;
            copiedField.expiration = expiration;
            return copiedField;
        }
    }

    #endregion
}
