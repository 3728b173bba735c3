/*
 * Signs one fixed message with a 2048-bit RSA key made for the run under DKIM and DomainKeys, then
 * verifies it against the public key served by a local DNS server. SigningKeys hand-builds the DER
 * encodings of that key so the public half can be published and given in PKCS#1 form. xUnit
 * creates the fixture once for the test class and disposes it afterwards, which stops the server.
 * The tests cover every hash and canonicalization pair, each header option, tampering, missing
 * signatures and keys, key record parsing, field round trips, raw signatures and header folding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using EvbeDex.MailSigning;
using EvbeDex.MailSigning.DKIM;
using EvbeDex.MailSigning.DomainKeys;
using EvbeDex.Tests.Common;
using Xunit;
using HashAlgorithm = EvbeDex.MailSigning.HashAlgorithm;

namespace EvbeDex.Tests.MailSigning
{
    /// <summary>
    /// A key made for the run and dnsmasq publishing its public half as selector "sel" of
    /// signing.test (for DKIM and DomainKeys alike); selector "gone" has no record.
    /// </summary>
    public class SigningKeys : IDisposable
    {
        /// <summary>
        /// Static, so every test signs with the same key whose public half the DNS record
        /// publishes.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// Base64 SubjectPublicKeyInfo, used both as the record's p= value and as the expected
        /// parsed key.
        /// </summary>
        public static readonly string PublicKey = Convert.ToBase64String(SubjectPublicKeyInfo(Key));
        private readonly DnsServer dns;

        public SigningKeys()
        {
            // Only selector "sel" gets a TXT record; lookups for any other selector find nothing.
            dns = new DnsServer("signing.test", "--txt-record=sel._domainkey.signing.test,v=DKIM1; k=rsa; p=" + PublicKey);
        }

        public void Dispose()
        {
            dns.Dispose();
        }

        /// <summary>
        /// Writes tag, length and the concatenated parts; lengths under 0x80 take one byte, longer
        /// ones take 0x80 plus the count of length bytes followed by the big-endian length without
        /// leading zeros, so 270 bytes of content gives 0x82 0x01 0x0E.
        /// </summary>
        private static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            List<byte> der = new List<byte> { tag };
            if (content.Length < 0x80)
                der.Add((byte)content.Length);
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                der.Add((byte)(0x80 | length.Length));
                der.AddRange(length);
            }
            der.AddRange(content);
            return der.ToArray();
        }

        private static byte[] Integer(byte[] value)
        {
            // A leading zero is added when the top bit is set so the integer reads as positive,
            // turning a modulus starting 0xC3 into 0x00 0xC3.
            return Der(0x02, value[0] >= 0x80 ? new byte[] { 0 } : new byte[0], value);
        }

        /// <summary>
        /// Exports only the public parameters and encodes them as a sequence of modulus then
        /// exponent.
        /// </summary>
        public static byte[] RsaPublicKey(RSA rsa)
        {
            RSAParameters p = rsa.ExportParameters(false);
            return Der(0x30, Integer(p.Modulus), Integer(p.Exponent));
        }

        public static byte[] SubjectPublicKeyInfo(RSA rsa)
        {
            // Sequence of the fixed object identifier and a null value.
            byte[] algorithm = Der(0x30, Der(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), new byte[] { 0x05, 0x00 });
            // The bit string starts with a zero count of unused bits and holds the modulus and
            // exponent sequence.
            return Der(0x30, algorithm, Der(0x03, new byte[] { 0 }, RsaPublicKey(rsa)));
        }
    }

    /// <summary>
    /// Keeps this class from running at the same time as other tests in the "dns" collection.
    /// </summary>
    [Collection("dns")]
    public class SigningTests : IClassFixture<SigningKeys>
    {
        /// <summary>
        /// Two Received headers, runs of spaces in the Subject and the body, trailing spaces and
        /// trailing blank lines, so simple and relaxed canonicalization see different input.
        /// </summary>
        private const string Message = "Received: from a by b; Mon, 1 Jan 2024 10:00:00 +0000\r\nReceived: from c by a; Mon, 1 Jan 2024 09:59:00 +0000\r\n"
            + "From: Alice <alice@signing.test>\r\nTo: bob@example.com\r\nSubject:  Quarterly   report \r\nDate: Mon, 1 Jan 2024 10:00:00 +0000\r\n\r\n"
            + "Hello Bob,\r\n\r\nthe  report is attached.  \r\n\r\n\r\n";

        /// <summary>
        /// The fixed timestamp makes the signature deterministic; TryGetSignature fills in the
        /// field, and its header string is placed in front as the first line.
        /// </summary>
        private static string SignDkim(string message, HashAlgorithm hash, CanonicalizationAlgorithm header, CanonicalizationAlgorithm body, MessageSigningArgs args, string selector = "sel")
        {
            DkimSignatureField field = new DkimSignatureField { domain = "signing.test", selector = selector, hashAlgorithm = hash,
                canonicalizationAlgorithm_Header = header, canonicalizationAlgorithm_Body = body, timeStamp = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc) };
            Assert.True(DKIM.TryGetSignature(ref message, field, SigningKeys.Key, args));
            return field.GetHeaderString() + "\r\n" + message;
        }

        private static VerificationResult VerifyDkim(string message)
        {
            return DKIM.VerifySignature(ref message);
        }

        /// <summary>
        /// Eight hash and canonicalization pairs; the body edit and the Subject edit must both
        /// break the signature.
        /// </summary>
        [Fact]
        public void DkimSignsAndVerifiesEachAlgorithmPairAndHeaderOption()
        {
            foreach (HashAlgorithm hash in new[] { HashAlgorithm.SHA1, HashAlgorithm.SHA256 })
                foreach (CanonicalizationAlgorithm header in new[] { CanonicalizationAlgorithm.Simple, CanonicalizationAlgorithm.Relaxed })
                    foreach (CanonicalizationAlgorithm body in new[] { CanonicalizationAlgorithm.Simple, CanonicalizationAlgorithm.Relaxed })
                    {
                        string signed = SignDkim(Message, hash, header, body, new MessageSigningArgs());
                        Assert.Equal(VerificationResult.Good, VerifyDkim(signed));
                        Assert.Equal(VerificationResult.Bad, VerifyDkim(signed.Replace("the  report", "the  r3port")));
                        Assert.Equal(VerificationResult.Bad, VerifyDkim(signed.Replace("Quarterly", "Monthly")));
                    }
            foreach (MessageSigningHeaderOptions option in Enum.GetValues(typeof(MessageSigningHeaderOptions)))
            {
                // from and subject are the specified headers, while to and the two Received
                // headers are not.
                MessageSigningArgs args = new MessageSigningArgs { headerOption = option, specifiedHeaders = new[] { "from", "subject" } };
                string signed = SignDkim(Message, HashAlgorithm.SHA256, CanonicalizationAlgorithm.Relaxed, CanonicalizationAlgorithm.Simple, args);
                Assert.Equal(VerificationResult.Good, VerifyDkim(signed));
                DkimSignatureField field = new DkimSignatureField();
                // The signature is the first line and the original message begins with Received,
                // so everything before that first Received is the signature field.
                field.LoadFromHeaderString(signed.Substring(0, signed.IndexOf("\r\nReceived")));
                string[] signedHeaders = field.headers.Split(':');
                // to is signed unless only specified headers are signed, Received only under All
                // or AllExceptSpecified, and from unless it is excluded as specified.
                Assert.Equal(option != MessageSigningHeaderOptions.AllSpecified, signedHeaders.Contains("to"));
                Assert.Equal(option == MessageSigningHeaderOptions.All || option == MessageSigningHeaderOptions.AllExceptSpecified, signedHeaders.Contains("received"));
                Assert.Equal(option != MessageSigningHeaderOptions.AllExceptSpecified, signedHeaders.Contains("from"));
            }
        }

        [Fact]
        public void DkimReportsMissingSignatureAndKey()
        {
            Assert.Equal(VerificationResult.NoSignature, VerifyDkim(Message));
            // Signing with selector "gone" still succeeds, but verification finds no key record
            // and reports NonParticipant.
            string unknownSelector = SignDkim(Message, HashAlgorithm.SHA256, CanonicalizationAlgorithm.Relaxed, CanonicalizationAlgorithm.Relaxed, new MessageSigningArgs(), "gone");
            Assert.Equal(VerificationResult.NonParticipant, VerifyDkim(unknownSelector));
            // A message that starts with the blank line has no header fields, and is signed all the same.
            SignDkim("\r\nHello Bob\r\n", HashAlgorithm.SHA256, CanonicalizationAlgorithm.Relaxed, CanonicalizationAlgorithm.Relaxed, new MessageSigningArgs());
        }

        [Fact]
        public void DomainKeysSignAndVerify()
        {
            // Unlike DKIM, the DomainKeys header string lacks the field name, so it is added
            // before the message is reassembled.
            foreach (CanonicalizationAlgorithm canonicalization in new[] { CanonicalizationAlgorithm.Simple, CanonicalizationAlgorithm.NoFws })
            {
                string message = Message;
                DomainKeySignatureField field = new DomainKeySignatureField { domain = "signing.test", selector = "sel", canonicalizationAlgorithm = canonicalization };
                Assert.True(DomainKeys.TryGetSignature(ref message, field, SigningKeys.Key));
                string signed = "DomainKey-Signature: " + field.GetHeaderString() + "\r\n" + message;
                Assert.Equal(VerificationResult.Good, DomainKeys.VerifySignature(ref signed));
                // A message that already carries a DomainKey-Signature is not signed again.
                Assert.False(DomainKeys.TryGetSignature(ref signed, new DomainKeySignatureField { domain = "signing.test", selector = "sel" }, SigningKeys.Key));
                string changed = signed.Replace("Hello Bob", "Hello Eve");
                Assert.Equal(VerificationResult.Bad, DomainKeys.VerifySignature(ref changed));
                DomainKeySignatureField gone = new DomainKeySignatureField { domain = "signing.test", selector = "gone", canonicalizationAlgorithm = canonicalization };
                string other = Message;
                DomainKeys.TryGetSignature(ref other, gone, SigningKeys.Key);
                other = "DomainKey-Signature: " + gone.GetHeaderString() + "\r\n" + other;
                // A missing record gives NoKey here, where DKIM reports NonParticipant.
                Assert.Equal(VerificationResult.NoKey, DomainKeys.VerifySignature(ref other));
            }
            string unsigned = Message;
            Assert.Equal(VerificationResult.NoSignature, DomainKeys.VerifySignature(ref unsigned));
        }

        [Fact]
        public void KeyRecordsAreLookedUpAndParsed()
        {
            DnsEntry entry;
            string error;
            Assert.True(DnsEntry.TryGetDnsEntry("sel", "signing.test", out entry, out error));
            Assert.Equal(SigningKeys.PublicKey, entry.PublicKey);
            Assert.Equal("DKIM1", entry.Version);
            Assert.Equal(KeyType.RSA, entry.KeyType);
            Assert.False(DnsEntry.TryGetDnsEntry("gone", "signing.test", out entry, out error));
            Assert.Equal("No TXT record found for gone._domainkey.signing.test", error);

            // k=dsa gives an unknown key type, t=y:s sets testing and clears AllowSubdomain, and
            // without k the type is RSA.
            DnsEntry parsed = new DnsEntry("g=user; k=dsa; t=y:s; n=note; h=sha256; p=abc");
            Assert.Equal("user", parsed.Granularity);
            Assert.Equal(KeyType.Unkown, parsed.KeyType);
            Assert.True(parsed.IsTesting);
            Assert.False(parsed.AllowSubdomain);
            Assert.Equal("abc", parsed.PublicKey);
            Assert.Equal(KeyType.RSA, new DnsEntry("p=abc").KeyType);
        }

        [Fact]
        public void SignatureFieldsRoundTripAndKeysVerifyDirectly()
        {
            DkimSignatureField dkim = new DkimSignatureField { domain = "signing.test", selector = "sel", headers = "from:to", bodyHash = "aGFzaA==", signature = "c2ln",
                canonicalizationAlgorithm_Header = CanonicalizationAlgorithm.Relaxed, hashAlgorithm = HashAlgorithm.SHA1, identity = "@signing.test", bodyLength = 10,
                timeStamp = new DateTime(2026, 12, 14, 23, 30, 52, DateTimeKind.Utc), expiration = new DateTime(2026, 12, 21, 0, 0, 0, DateTimeKind.Utc) };
            string text = dkim.GetHeaderString();
            // t= is the timestamp in Unix seconds.
            Assert.Contains("t=1797291052;", text);
            Assert.Contains("a=rsa-sha1;", text);
            // The body algorithm was never set, so it defaults to simple.
            Assert.Contains("c=relaxed/simple;", text);
            DkimSignatureField copy = new DkimSignatureField();
            copy.LoadFromHeaderString(text);
            // The expected values carry no Kind, and DateTime equality compares only ticks, so the
            // UTC values read back still match.
            Assert.Equal(new DateTime(2026, 12, 14, 23, 30, 52), copy.timeStamp);
            Assert.Equal(new DateTime(2026, 12, 21), copy.expiration);
            Assert.Equal(HashAlgorithm.SHA1, copy.hashAlgorithm);
            Assert.Equal(CanonicalizationAlgorithm.Relaxed, copy.canonicalizationAlgorithm_Header);
            Assert.Equal(CanonicalizationAlgorithm.Simple, copy.canonicalizationAlgorithm_Body);
            Assert.Equal(new[] { "from:to", "aGFzaA==", "c2ln", "@signing.test", "sel" }, new[] { copy.headers, copy.bodyHash, copy.signature, copy.identity, copy.selector });
            Assert.Equal(10, copy.bodyLength);

            DomainKeySignatureField dk = new DomainKeySignatureField { domain = "signing.test", selector = "sel", headers = "from:to", signatureData = "c2ln", canonicalizationAlgorithm = CanonicalizationAlgorithm.Simple };
            DomainKeySignatureField dkCopy = new DomainKeySignatureField();
            dkCopy.LoadFromHeaderString("DomainKey-Signature: " + dk.GetHeaderString());
            Assert.Equal(CanonicalizationAlgorithm.Simple, dkCopy.canonicalizationAlgorithm);
            // SHA1 is the hash read back for DomainKeys even though none was set.
            Assert.Equal(HashAlgorithm.SHA1, dkCopy.hashAlgorithm);
            Assert.Equal("from:to", dkCopy.headers);
            Assert.Equal("c2ln", dkCopy.signatureData);

            string data = "canonicalized text";
            foreach (HashAlgorithm hash in new[] { HashAlgorithm.SHA1, HashAlgorithm.SHA256 })
            {
                string signature = MailSigningUtility.GetSignature(ref data, SigningKeys.Key, hash);
                Assert.Equal(VerificationResult.Good, MailSigningUtility.VerifySignature(ref data, signature, SigningKeys.PublicKey, hash));
                // The same key as PEM PKCS#1 text must verify just like the SubjectPublicKeyInfo
                // form.
                string pkcs1 = "-----BEGIN RSA PUBLIC KEY-----\n" + Convert.ToBase64String(SigningKeys.RsaPublicKey(SigningKeys.Key)) + "\n-----END RSA PUBLIC KEY-----";
                Assert.Equal(VerificationResult.Good, MailSigningUtility.VerifySignature(ref data, signature, pkcs1, hash));
                string other = data + ".";
                Assert.Equal(VerificationResult.Bad, MailSigningUtility.VerifySignature(ref other, signature, SigningKeys.PublicKey, hash));
            }

            string longValue = string.Join(":", Enumerable.Range(0, 30).Select(i => "header" + i));
            string folded = MailSigningUtility.FoldHeaderValue(longValue, "\t", ":");
            string[] lines = folded.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.True(lines.Length > 2);
            // Breaks go before separators, so each continuation line begins with the tab, two
            // spaces and ":".
            Assert.All(lines.Skip(1), l => Assert.StartsWith("\t  :", l));
            // Dropping the leading tabs and spaces and joining the lines gives back the original
            // value.
            Assert.Equal(longValue, string.Concat(lines.Select(l => l.TrimStart('\t', ' '))));
            Assert.Equal("short", MailSigningUtility.FoldHeaderValue("short", "\t", ":"));
        }
    }
}
