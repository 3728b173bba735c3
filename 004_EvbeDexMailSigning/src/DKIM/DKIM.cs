using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace EvbeDex.MailSigning.DKIM
{
    /// <summary>
    /// Provides methods for adding and verifying DKIM signatures.
    /// http://tools.ietf.org/html/rfc4871
    /// </summary>
    public class DKIM
    {
        public static event LogDelegate logEvent;

        /// <summary>
        /// Signs a message and generates a DKIM signature field.
        /// The domain the hosts the public key is formed by
        /// the selector and signing domain using the form
        /// selector._domainkey.signingdomain
        /// </summary>
        /// <param name="messageText">A full mime message.</param>
        /// <param name="signatureField">The signature field that receives the body hash, headers and signature.</param>
        /// <param name="rsa">Private RSA key.</param>
        /// <param name="signingArgs">Determines which headers are signed.</param>
        public static bool TryGetSignature(
            ref string messageText, 
            DkimSignatureField signatureField,
            RSACryptoServiceProvider rsa,
            MessageSigningArgs signingArgs)
        {
            try
            {
                MessageInfo messageInfo = new MessageInfo(ref messageText);

                // Canonicalize the body
                CanonicalizationArguments bodyCanonArgs = new CanonicalizationArguments() 
                { canonicalizationAlgorithm = signatureField.canonicalizationAlgorithm_Body };
                // The body hash must be set before GetHeaderString is called, because the
                // signature field text becomes part of the signed header data.
                string canonicalizedBody = Canonicalization.Canonicalization_Body(
                    ref messageText, messageInfo, bodyCanonArgs);

                // Get the bodyHash / ("bh={value}")
                if (signatureField.hashAlgorithm == HashAlgorithm.SHA1)
                {
                    signatureField.bodyHash = MailSigningUtility.GetHash_SHA1(ref canonicalizedBody);
                }
                else
                {
                    signatureField.bodyHash = MailSigningUtility.GetHash_SHA256(ref canonicalizedBody);
                }

                //if "h" tag is not used for the signature, assume all headers
                // that are allowed in the senders policy are to be signed
                if (signatureField.headers.Length == 0)
                {
                    // h= is filled in only when the caller has not supplied it already.
                    signatureField.headers = GetHeadersTagValue(
                        ref messageText, messageInfo, signingArgs);
                }

                // Canonicalize the header
                CanonicalizationArguments_Header headerCanonArgs = new CanonicalizationArguments_Header()
                {
                    canonicalizationAlgorithm = signatureField.canonicalizationAlgorithm_Header,
                    signatureFieldText = signatureField.GetHeaderString()
                };
                // Uses the h= list decided above, so the headers named in the field are exactly
                // the ones canonicalized.
                headerCanonArgs.SetHeaders(signatureField.headers);

                // signatureFieldText is captured before the signature is set, so the signed field
                // text carries whatever the signature value was at that moment.
                string canonicalizedHeader = Canonicalization.Canonicalization_Header(
                    ref messageText, messageInfo, headerCanonArgs);

                // Generate the signature
                signatureField.signature = MailSigningUtility.GetSignature(
                    ref canonicalizedHeader, rsa, signatureField.hashAlgorithm);

                // Any exception during signing is logged and reported as false.
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return false;
        }

        /// <summary>
        /// Any option value this switch does not know falls back to AllNonRepeatable.
        /// </summary>
        private static string GetHeadersTagValue(ref string messageText, MessageInfo messageInfo, MessageSigningArgs signingArgs)
        {
            switch (signingArgs.headerOption)
            {
                case MessageSigningHeaderOptions.All:
                    return GetAllHeadersTagValue(ref messageText, messageInfo);
                case MessageSigningHeaderOptions.AllNonRepeatable:
                    return GetAllNonRepeatingHeadersTagValue(ref messageText, messageInfo);
                case MessageSigningHeaderOptions.AllSpecified:
                    return GetSpecifiedHeadersTagValue(ref messageText, messageInfo, signingArgs.specifiedHeaders);
                case MessageSigningHeaderOptions.AllExceptSpecified:
                    return GetAllNotSpecifiedHeadersTagValue(
                        ref messageText, messageInfo, signingArgs.specifiedHeaders);
                default:
                    return GetAllNonRepeatingHeadersTagValue(ref messageText, messageInfo);
            }
        }

        /// <summary>
        /// Gets the value that should be used for "h" tag of the DKIM
        /// signature header (assuming all headers allowed in the senders policy
        /// should be signed.
        /// </summary>
        private static string GetAllNonRepeatingHeadersTagValue(ref string messageText, MessageInfo messageInfo)
        {
            System.Text.StringBuilder tagValue = new System.Text.StringBuilder();

            // DKIM specifically states:
            // Given that some headers fields do occur on a recurring basis (e.g., "Received")
            // signers MUST NOT sign such recurring fields unless the email message as originally
            // composed contains exactly one instance.

            // Start from bottom and work way up so that headers
            // added later are signed.
            for (int fieldIndex = messageInfo.HeaderFields.Length - 1; fieldIndex >= 0; fieldIndex--)
            {
                MessageHeaderFieldInfo field = messageInfo.HeaderFields[fieldIndex];

                // The set of header fields that the Signer MUST choose to include in the signature 
                // is the header fields from RFC2822 [1]
                // (e.g., "To", "From", "Subject"), 
                // MIME [2] (e.g., "Content-Type", "Content-Transfer-Encoding")
                // end-to-end header fields that are likely to be critical to the function 
                // or display of the message content.
                if (field.Name == "return-path") continue;
                if (field.Name == "received") continue;
                // Leaves out Return-Path, every Received header and any *-signature field,
                // including earlier DKIM and DomainKeys signatures.
                if (field.Name.Contains("-signature")) continue;

                if (tagValue.Length > 0)
                {
                    tagValue.Append(":");
                }

                tagValue.Append(field.Name);
            }

            return tagValue.ToString();
        }

        /// <summary>
        /// Gets the value that should be used for the 
        /// "h" tag of the DKIM signature header (assuming all headers
        /// allowed by the senders policy should be signed.
        /// </summary>
        private static string GetAllHeadersTagValue(ref string messageText, MessageInfo messageInfo)
        {
            System.Text.StringBuilder tagValue = new System.Text.StringBuilder();

            // Start from bottom and work way up so that headers
            // added later will be signed.
            for (int fieldIndex = messageInfo.HeaderFields.Length - 1; fieldIndex >= 0; fieldIndex--)
            {
                MessageHeaderFieldInfo field = messageInfo.HeaderFields[fieldIndex];

                // Return-Path is the only header left out; repeated headers are listed once for
                // each time they occur.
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
        /// Gets the value that should be used for the 
        /// "h" tag of the DKIM signature header - where only
        /// the specified headers should be signed.
        /// </summary>
        private static string GetSpecifiedHeadersTagValue(
            ref string messageText, MessageInfo messageInfo, string[] headersToInclude)
        {
            System.Text.StringBuilder tagValue = new System.Text.StringBuilder();

            // Build a lookup of the headers to include.
            Dictionary<string, int> headers = new Dictionary<string, int>();
            foreach (string header in headersToInclude)
            {
                string lowerHeader = header.Trim().ToLowerInvariant();
                if (lowerHeader.Length > 0)
                    headers[lowerHeader] = 0;
            }

            // Start from bottom and work way up so that headers
            // added later are signed.
            for (int fieldIndex = messageInfo.HeaderFields.Length - 1; fieldIndex >= 0; fieldIndex--)
            {
                MessageHeaderFieldInfo field = messageInfo.HeaderFields[fieldIndex];

                if (field.Name == "return-path") continue;

                if (headers.ContainsKey(field.Name.Trim().ToLowerInvariant()))
                {
                    if (tagValue.Length > 0)
                    {
                        tagValue.Append(":");
                    }

                    tagValue.Append(field.Name);
                }
            }

            return tagValue.ToString();
        }

        /// <summary>
        /// Gets the value that should be used for the 
        /// "h" tag of the DKIM signature header - where all
        /// headers except the specified ones should be signed.
        /// </summary>
        private static string GetAllNotSpecifiedHeadersTagValue(
            ref string messageText, MessageInfo messageInfo, string[] headersToExclude)
        {
            System.Text.StringBuilder tagValue = new System.Text.StringBuilder();

            // Build a lookup of the headers to exclude.
            Dictionary<string, int> headers = new Dictionary<string, int>();
            foreach (string header in headersToExclude)
            {
                string lowerHeader = header.Trim().ToLowerInvariant();
                if (lowerHeader.Length > 0)
                    headers[lowerHeader] = 0;
            }

            // Start from bottom and work way up so that headers
            // added later will be signed.
            for (int fieldIndex = messageInfo.HeaderFields.Length - 1; fieldIndex >= 0; fieldIndex--)
            {
                MessageHeaderFieldInfo field = messageInfo.HeaderFields[fieldIndex];

                if (field.Name == "return-path") continue;

                if (!headers.ContainsKey(field.Name.Trim().ToLowerInvariant()))
                {
                    if (tagValue.Length > 0)
                    {
                        tagValue.Append(":");
                    }

                    tagValue.Append(field.Name);
                }
            }

            return tagValue.ToString();
        }

        /// <summary>
        /// Verifies the DKIM signature of a message against the public key published in DNS.
        /// </summary>
        /// <param name="messageText">A full mime message.</param>
        public static VerificationResult VerifySignature(ref string messageText)
        {
            try
            {
                MessageInfo messageInfo = new MessageInfo(ref messageText);

                // Get the DKIM field
                DkimSignatureField dkSigField;
                string dkSigText = "";
                // Only the first dkim-signature header is checked, and a header that fails to
                // parse is reported as NoSignature.
                if (!TryGetDkimSignatureField(ref messageText, messageInfo, out dkSigField, out dkSigText))
                {
                    return VerificationResult.NoSignature;
                }

                // get the public key
                string dnsError = "";
                DnsEntry dnsEntry;
                if (!DnsEntry.TryGetDnsEntry(dkSigField.selector, dkSigField.domain, out dnsEntry, out dnsError))
                {
                    // Any DNS failure, including a missing TXT record, is reported as
                    // NonParticipant. DomainKeys reports the same case as NoKey.
                    return VerificationResult.NonParticipant;
                }

                // Canonicalize the body
                CanonicalizationArguments bodyCanonArgs = new CanonicalizationArguments() 
                        { canonicalizationAlgorithm = dkSigField.canonicalizationAlgorithm_Body };
                string canonicalizedBody = Canonicalization.Canonicalization_Body(
                    ref messageText, messageInfo, bodyCanonArgs);

                // The key is parsed here, but the verifier call further down receives the raw
                // PublicKey string instead.
                RSACryptoServiceProvider pubKeyRSA = PemHelper.GetPublicRsaKeyFromPem(dnsEntry.PublicKey);

                // Compute the body hash
                string hash = "";
                // If the hash algorithm is neither SHA256 nor SHA1, hash stays empty and the
                // comparison reports Bad unless bodyHash is empty too.
                if (dkSigField.hashAlgorithm == HashAlgorithm.SHA256)
                {
                    hash = MailSigningUtility.GetHash_SHA256(ref canonicalizedBody);
                }
                else if (dkSigField.hashAlgorithm == HashAlgorithm.SHA1)
                {
                    hash = MailSigningUtility.GetHash_SHA1(ref canonicalizedBody);
                }
                if (hash != dkSigField.bodyHash)
                {
                    return VerificationResult.Bad;
                }

                // Canonicalize the header
                CanonicalizationArguments_Header canonArgs = 
                    new CanonicalizationArguments_Header()
                {
                    canonicalizationAlgorithm = dkSigField.canonicalizationAlgorithm_Header,
                    signatureFieldText = dkSigText
                };
                canonArgs.SetHeaders(dkSigField.headers);

                string headerData = Canonicalization.Canonicalization_Header(
                    ref messageText, messageInfo, canonArgs);

                // Verify the signature
                return MailSigningUtility.VerifySignature(
                    ref headerData, dkSigField.signature, dnsEntry.PublicKey, dkSigField.hashAlgorithm);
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

        private static bool TryGetDkimSignatureField(
            ref string messageText,
            MessageInfo messageInfo,
            out DkimSignatureField dkSigField,
            out string dkSigText)
        {
            dkSigField = null;
            dkSigText = "";

            try
            {
                MessageHeaderFieldInfo headerField = null;
                if (!messageInfo.TryGetHeaderField(
                    "dkim-signature", 1, out headerField))
                {
                    return false;
                }

                // The DKIM signature field was found
                dkSigField = new DkimSignatureField();
                // The raw text is kept so that header canonicalization can use exactly the
                // signature field that was received.
                dkSigText = headerField.GetRawText(ref messageText);
                dkSigField.LoadFromHeaderString(dkSigText);

                return true;
            }
            catch { }

            return false;
        }
    }


}
