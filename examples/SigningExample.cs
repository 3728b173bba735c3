/*
 * Signs a short message with DKIM using a freshly generated 1024-bit RSA key and prints the signed
 * message. It then verifies it as a receiver would: it finds and reloads the signature field,
 * canonicalizes the signed headers, and checks the signature against the key's public part encoded
 * as base64 DER.
 */
using System;
using System.Security.Cryptography;
using EvbeDex.MailSigning;
using EvbeDex.MailSigning.DKIM;

namespace Examples
{
    /// <summary>A DKIM signature made with a new key, checked against the public key handed in.</summary>
    public static class SigningExample
    {
        public static void Run(string[] args)
        {
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
            string message = "From: alice@example.com\r\nTo: bob@example.com\r\nSubject: Lunch\r\n\r\nNoon at the usual place?\r\n";
            DkimSignatureField field = new DkimSignatureField { domain = "example.com", selector = "mail", timeStamp = DateTime.UtcNow,
                canonicalizationAlgorithm_Header = CanonicalizationAlgorithm.Relaxed, canonicalizationAlgorithm_Body = CanonicalizationAlgorithm.Relaxed };
            if (!DKIM.TryGetSignature(ref message, field, key, new MessageSigningArgs()))
                throw new InvalidOperationException("signing failed");
            // The signature field is placed in front of the message as its first header.
            string signed = field.GetHeaderString() + "\r\n" + message;
            Console.WriteLine(signed);

            // Verify as a receiver would, with the key handed in instead of looked up in DNS.
            MessageInfo info = new MessageInfo(ref signed);
            MessageHeaderFieldInfo signatureHeader;
            info.TryGetHeaderField("dkim-signature", out signatureHeader);
            DkimSignatureField received = new DkimSignatureField();
            string signatureText = signatureHeader.GetRawText(ref signed);
            received.LoadFromHeaderString(signatureText);
            // The header canonicalization is given the signature field's own text along with the
            // header list that the field names.
            CanonicalizationArguments_Header canonicalization = new CanonicalizationArguments_Header { canonicalizationAlgorithm = received.canonicalizationAlgorithm_Header, signatureFieldText = signatureText };
            canonicalization.SetHeaders(received.headers);
            string headerData = Canonicalization.Canonicalization_Header(ref signed, info, canonicalization);
            RSAParameters publicPart = key.ExportParameters(false);
            // A SEQUENCE (tag 0x30) of two INTEGERs (tag 0x02): the modulus, then the exponent.
            string publicKey = Convert.ToBase64String(Der(0x30, Integer(publicPart.Modulus), Integer(publicPart.Exponent)));
            Console.WriteLine("verification: " + MailSigningUtility.VerifySignature(ref headerData, received.signature, publicKey, received.hashAlgorithm));
        }

        /// <summary>DER of the PKCS#1 RSAPublicKey that a key record's p= may hold.</summary>
        private static byte[] Der(byte tag, params byte[][] parts)
        {
            System.Collections.Generic.List<byte> content = new System.Collections.Generic.List<byte>();
            foreach (byte[] part in parts)
                content.AddRange(part);
            System.Collections.Generic.List<byte> der = new System.Collections.Generic.List<byte> { tag };
            // Lengths below 128 take one byte; longer ones use 0x82 and two bytes, so a 129-byte
            // modulus gets 0x82 0x00 0x81.
            if (content.Count < 0x80)
                der.Add((byte)content.Count);
            else
                der.AddRange(new byte[] { 0x82, (byte)(content.Count >> 8), (byte)content.Count });
            der.AddRange(content);
            return der.ToArray();
        }

        private static byte[] Integer(byte[] value)
        {
            // A zero byte goes in front when the top bit is set, since DER integers are signed; a
            // 1024-bit modulus always has its top bit set, so its 128 bytes become 129.
            return Der(0x02, value[0] >= 0x80 ? new byte[] { 0 } : new byte[0], value);
        }
    }
}
