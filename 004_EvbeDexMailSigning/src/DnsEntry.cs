/*
 * Holds the text of one DNS TXT key record and parses its semicolon-separated tags into typed
 * values on demand. The static TryGetDnsEntry overloads build the lookup name from a selector and
 * domain, query TXT records and wrap the first record found. The constructor only stores the text.
 * The first read of any public property calls AssertLoaded, which runs Load once, so parsing
 * problems surface on property access rather than at construction.
 */
using System;
using EvbeDex.DNS;

namespace EvbeDex.MailSigning
{
    /// <summary>
    /// Represents the DNS entry that contains the public key
    /// used by the verifier to verify signatures
    /// </summary>
    public class DnsEntry
    {
        /// <summary>
        /// Set at the start of Load so later property reads skip parsing; nothing resets it.
        /// </summary>
        private bool isLoaded;

        private string dnsEntryText = "";

        private string _version = "";
        private string _hashAlgorithmsAccepted = "";
        private string _serviceType = "";
        private string _publicKey = "";
        private bool _isTesting;
        /// <summary>
        /// These defaults stand when the record omits the tag: subdomains are allowed and
        /// granularity is * until a t= or g= tag says otherwise.
        /// </summary>
        private bool _allowSubdomain = true;
        private string _notes = "";
        private string _granularity = "*";
        private KeyType _keyType;

        /// <summary>
        /// Initializes an instance of DnsEntry.
        /// </summary>
        public DnsEntry(string dnsEntryText)
        {
            this.dnsEntryText = dnsEntryText;
        }

        private void Load()
        {
            isLoaded = true;
            // Parse it.  See http://tools.ietf.org/html/draft-thomas-xdkim-dns-records-00#section-1.3
            //
            // Examples:
            //  DKIM1; p=yp1q7nyP+NEptSWFA9c6qFL333ADgRTAK1eG6FB21s4lm8vkS0a
            //  DKIM1; g=*; h=sha1:sha256; k=RSA; p=MIGfMA3GCSqGKkiG9w0BAQEFADd.......

            string[] attributeStrings = dnsEntryText.Split(';');
            foreach (string attributeStr in attributeStrings)
            {
                string attr = attributeStr.Trim();
                // Entries under three characters are skipped because they cannot hold a one-letter
                // tag, '=' and a value; empty entries come from a trailing ';'.
                if (String.IsNullOrEmpty(attr) || attr.Length < 3) continue; // first 2 chars are name and =, so there's no value anyway, should not have =
                // The tag is only the first character and the value starts at index 2, so "k=rsa"
                // gives tag "k" and value "rsa". A tag repeated later in the record overwrites the
                // earlier value, and unknown letters fall to default and are ignored.
                string tag = attr.Substring(0, 1).ToLowerInvariant();
                string val = attr.Substring(2).Trim();
                switch (tag)
                {
                    case "g":
                        _granularity = val;
                        break;
                    case "h":
                        _hashAlgorithmsAccepted = val;
                        break;
                    case "k":
                        _keyType = GetKeyType(val);
                        break;
                    case "n":
                        _notes = val;
                        break;
                    case "p":
                        _publicKey = val;
                        break;
                    case "s":
                        _serviceType = val;
                        break;
                    case "t":
                        SetFlags(val);
                        break;
                    case "v":
                        _version = val;
                        break;
                    default:
                        break;
                }
            }
        }

        private void SetFlags(string tagValue)
        {
            // Flags are colon-separated and compared without case, so "t=y:s" marks the key as
            // testing and disallows subdomains; any other flag is ignored.
            string[] flags = tagValue.Split(':');
            foreach (string flag in flags)
            {
                switch (flag.Trim().ToLowerInvariant())
                {
                    case "s":
                        _allowSubdomain = false;
                        break;
                    case "y":
                        _isTesting = true;
                        break;
                    default:
                        break;
                }
            }
        }

        public static bool TryGetDnsEntry(string selector, string domainName, out DnsEntry dnsEntry, out string errorText)
        {
            // All keys will be located at "<name>._domainkey.domain"
            // in the sender's DNS.
            string queryName = String.Format("{0}._domainkey.{1}", selector, domainName);

            // For example, selector "mail" and domain "example.com" give the lookup name
            // "mail._domainkey.example.com".
            return TryGetDnsEntry(queryName, out dnsEntry, out errorText);
        }

        public static bool TryGetDnsEntry(string lookupName, out DnsEntry dnsEntry, out string errorText)
        {
            dnsEntry = null;
            errorText = "";

            // All keys will be located at "<name>._domainkey.domain"
            // in the sender's DNS.

            try
            {
                // Any exception from the lookup is caught below and returned as false with its
                // message in errorText, leaving dnsEntry null.
                string[] TXTRecords = TXTLookup.Lookup(lookupName);

                if (TXTRecords.Length == 0)
                {
                    errorText = String.Format("No TXT record found for {0}", lookupName);
                    return false;
                }

                // Only the first TXT record is used; further records at the same name are ignored.
                dnsEntry = new DnsEntry(TXTRecords[0]);
                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// V key - protocol version must be DKIM1
        /// </summary>
        public string Version { get { AssertLoaded(); return _version; } }
        public string HashAlgorithmsAccepted { get { AssertLoaded(); return _hashAlgorithmsAccepted; } }
        public string ServiceType { get { AssertLoaded(); return _serviceType; } }
        /// <summary>
        /// The P key - the Base64-encoded mpublic key.
        /// </summary>
        public string PublicKey { get { AssertLoaded(); return _publicKey; } }
        public bool IsTesting { get { AssertLoaded(); return _isTesting; } }
        public bool AllowSubdomain { get { AssertLoaded(); return _allowSubdomain; } }
        public string Notes { get { AssertLoaded(); return _notes; } }
        public string Granularity { get { AssertLoaded(); return _granularity; } }
        public KeyType KeyType { get { AssertLoaded(); return _keyType; } }

        /// <summary>
        /// Every public property calls this first, so the record is parsed lazily on the first
        /// read.
        /// </summary>
        private void AssertLoaded()
        {
            if (!isLoaded)
                Load();
        }

        private KeyType GetKeyType(string keyTypeText)
        {
            // The comparison ignores case and surrounding space; any value other than rsa maps to
            // KeyType.Unkown.
            switch (keyTypeText.Trim().ToLowerInvariant())
            {
                case "rsa":
                    return KeyType.RSA;
                default:
                    return KeyType.Unkown;
            }
        }


    }
}
