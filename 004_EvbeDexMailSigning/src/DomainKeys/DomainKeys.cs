/*
 * Signs and verifies DomainKey-Signature headers with RSA keys. Signing parses the message, builds
 * the h= list from its header fields, canonicalizes through GetCanonicalizedText and stores the
 * signature in the caller's field object. Verification reads the DomainKey-Signature header,
 * fetches the public key through DnsEntry, canonicalizes the same way and hands the result to
 * MailSigningUtility.VerifySignature. Both paths share GetCanonicalizedText and differ only in the
 * startAfterFirstSignatureHeader flag and in where the algorithm and header list come from.
 */
using System;
using System.Text;
using EvbeDex.DNS;

namespace EvbeDex.MailSigning.DomainKeys
{
    /// <summary>
    /// Provides methods for adding and verifying DomainKeys signatures.
    /// </summary>
    public class DomainKeys
    {
        /// <summary>
        /// Static and shared by all callers; LogError raises it only from VerifySignature, passing
        /// the message and stack trace.
        /// </summary>
        public static event LogDelegate logEvent;

        /// <summary>
        /// Signs a message and generates a DomainKeys signature field.
        /// </summary>
        /// <param name="messageText">A full mime message.</param>
        /// <param name="signatureField">The signature field that receives the headers and signature.</param>
        /// <param name="rsa">Private RSA key.</param>
        public static bool TryGetSignature(
            ref string messageText, 
            DomainKeySignatureField signatureField,
            System.Security.Cryptography.RSACryptoServiceProvider rsa)
        {
            // Any exception during parsing, canonicalizing or signing is swallowed and reported as
            // false, without raising logEvent.
            try
            {
                MessageInfo messageInfo = new MessageInfo(ref messageText);

                // A message that already carries a domainkey-signature header is not signed again;
                // the method returns false before signatureField is touched.
                if (messageInfo.HeaderFieldExists("domainkey-signature"))
                {
                    return false;
                }

                // The signer always overwrites headers, so any h= value set by the caller is
                // replaced by the list taken from the message.
                signatureField.headers = GetHeadersTagValue(ref messageText, messageInfo);

                string canonicalizedData =
                    GetCanonicalizedText(ref messageText, signatureField.canonicalizationAlgorithm, false, signatureField.headers);

                // Generate the signature
                signatureField.signatureData = MailSigningUtility.GetSignature(
                    ref canonicalizedData, rsa, signatureField.hashAlgorithm);

                return true;
            }
            catch
            {
            }

            return false;
        }

        private static string GetHeadersTagValue(ref string messageText, MessageInfo messageInfo)
        {
            System.Text.StringBuilder tagValue = new System.Text.StringBuilder();

            // Fields are listed top to bottom, joined by ':', skipping return-path. Fields named
            // from, to and subject give "from:to:subject", and a repeated field name appears once
            // per occurrence.
            foreach (MessageHeaderFieldInfo field in messageInfo.HeaderFields)
            {
                if (field.Name == "return-path") continue;

                if (tagValue.Length > 0)
                {
                    tagValue.Append(":");
                }

                tagValue.Append(field.Name);
            }

            return tagValue.ToString();
        }

        /// <summary>
        /// Verifies the DomainKeys signature of a message against the public key published in DNS.
        /// </summary>
        /// <param name="messageText">A full mime message.</param>
        public static VerificationResult VerifySignature(ref string messageText)
        {
            try
            {
                DomainKeySignatureField dkSigField;
                // NoSignature covers both a missing header and a header that threw while being
                // parsed, since TryGetDomainKeySignatureField turns exceptions into false.
                if (!TryGetDomainKeySignatureField(ref messageText, out dkSigField))
                {
                    return VerificationResult.NoSignature;
                }

                // get the public key
                string dnsError = "";
                DnsEntry dnsEntry;
                if (!DnsEntry.TryGetDnsEntry(
                    dkSigField.selector, dkSigField.domain, out dnsEntry, out dnsError))
                {
                    // Any DNS failure, including an empty result, yields NoKey; dnsError is not
                    // passed on.
                    return VerificationResult.NoKey;
                }

                string canonicalizedData =
                    GetCanonicalizedText(ref messageText, dkSigField.canonicalizationAlgorithm, true, dkSigField.headers);

                return MailSigningUtility.VerifySignature(
                    ref canonicalizedData, dkSigField.signatureData, dnsEntry.PublicKey, dkSigField.hashAlgorithm);
            }
            catch (Exception ex)
            {
                LogError(ex);
                return VerificationResult.Error;
            }
        }

        private static void LogError(Exception ex)
        {
            if (logEvent == null) return;

            string logMessage = String.Format("{0}\r\n{1}", ex.Message, ex.StackTrace);
            logEvent(logMessage);
        }

        private static bool TryGetDomainKeySignatureField(
            ref string messageText, 
            out DomainKeySignatureField dkSigField)
        {
            dkSigField = null;

            try
            {
                // The message is parsed here because VerifySignature does not build a MessageInfo
                // of its own.
                MessageInfo messageInfo = new MessageInfo(ref messageText);
                MessageHeaderFieldInfo headerField = null;
                // A single domainkey-signature occurrence, selected by the argument 1, is read and
                // parsed; any other occurrences are not looked at here.
                if (!messageInfo.TryGetHeaderField(
                    "domainkey-signature", 1, out headerField))
                {
                    return false;
                }

                // The DomainKeys signature field was found
                dkSigField = new DomainKeySignatureField();
                dkSigField.LoadFromHeaderString(headerField.GetRawText(ref messageText));

                return true;
            }
            catch { }

            return false;
        }

        private static string GetCanonicalizedText(
            ref string messageText,
            CanonicalizationAlgorithm canonicalizationAlgorithm,
            bool startAfterFirstSignatureHeader,
            string headers)
        {
            CanonicalizationArguments canonArgs = new CanonicalizationArguments()
            {
                startAfterFirstSignatureHeader = startAfterFirstSignatureHeader,
                type = canonicalizationAlgorithm
            };
            // The h= string goes to SetHeaders unchanged. The signer passes false and the verifier
            // true for startAfterFirstSignatureHeader.
            canonArgs.SetHeaders(headers);
            return Canonicalizer.Canonicalize(ref messageText, canonArgs);
        }
    }


}
