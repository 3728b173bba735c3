/*
 * Provides hashing, RSA signing and verification, and header-value folding for the signers. Text
 * is turned into bytes with Encoding.Default, hashed with SHA-1 or SHA-256, and the hash or its
 * RSA signature is returned as base64. The static constructor runs a registration call once and
 * ignores its failures. GetOid consults a cached operating-system check to decide whether SignHash
 * and VerifyHash get a hash name or a mapped OID. FoldHeaderValue splits long values into indented
 * lines for header builders.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvbeDex.MailSigning
{
    #region Public Classes

    public class MailSigningUtility
    {
        static object isWin2003LockObj = new object();
        /// <summary>
        /// Null until the first check; the lock guards the one-time computation.
        /// </summary>
        static bool? _isWin2003 = null;
        /// <summary>
        /// Runs once before the class is first used; any exception from the registration call is
        /// discarded, so the type still initializes.
        /// </summary>
        static MailSigningUtility() 
        {
            try
            {
                Security.Cryptography.Oid2.RegisterSha2OidInformationForRsa();
            }
            catch { }
        }
        /// <summary>
        /// Double-checked locking computes the answer once. It is true only for Win32NT 5.2 running
        /// runtime major version 2, and later calls read the cached value without locking.
        /// </summary>
        private static bool IsWin2003()
        {
            bool is2003 = false;

            if (_isWin2003 == null)
            {
                lock (isWin2003LockObj)
                {
                    if (_isWin2003 == null)
                    {
                        OperatingSystem os = System.Environment.OSVersion;
                        Version osVersion = os.Version;
                        Version netVersion = System.Environment.Version;
                        if (os.Platform == PlatformID.Win32NT && osVersion.Major == 5 && osVersion.Minor == 2)
                        {
                            is2003 = (netVersion.Major == 2);
                        }
                        _isWin2003 = is2003;
                    }
                }
            }

            is2003 = _isWin2003.Value;
            
            return is2003;
        }
        /// <summary>
        /// An unmapped hash algorithm returns "" without signing.
        /// </summary>
        public static string GetSignature(ref string canonicalizedText, RSACryptoServiceProvider rsa, HashAlgorithm hashAlgorithm)
        {
            string signature = "";

            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    signature = GetSignature_SHA1(ref canonicalizedText, rsa);
                    break;
                case HashAlgorithm.SHA256:
                    signature = GetSignature_SHA256(ref canonicalizedText, rsa);
                    break;
            }

            return signature;
        }
        private static string GetSignature_SHA1(ref string messageText, RSACryptoServiceProvider rsa)
        {
            SHA1Managed sha = new SHA1Managed();
            byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(messageText));
            // SignHash receives the precomputed hash together with whatever GetOid returns.
            byte[] signatureHash = rsa.SignHash(hash, GetOid("SHA1"));
            return Convert.ToBase64String(signatureHash);
        }
        private static string GetSignature_SHA256(ref string messageText, RSACryptoServiceProvider rsa)
        {
            SHA256Managed sha = new SHA256Managed();
            byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(messageText));
            byte[] signatureHash = rsa.SignHash(hash, GetOid("SHA256"));
            return Convert.ToBase64String(signatureHash);
        }
        /// <summary>
        /// SHA-1 gives 20 bytes, which is 28 base64 characters.
        /// </summary>
        public static string GetHash_SHA1(ref string messageText)
        {
            SHA1Managed sha = new SHA1Managed();
            byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(messageText));
            return Convert.ToBase64String(hash);
        }
        /// <summary>
        /// SHA-256 gives 32 bytes, which is 44 base64 characters.
        /// </summary>
        public static string GetHash_SHA256(ref string messageText)
        {
            SHA256Managed sha = new SHA256Managed();
            byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(messageText));
            return Convert.ToBase64String(hash);
        }
        /// <summary>
        /// The result stays BadFormat only for an unmapped algorithm; otherwise it is Good or Bad.
        /// Convert.FromBase64String throws a FormatException on invalid base64 rather than
        /// returning a result.
        /// </summary>
        public static VerificationResult VerifySignature(ref string canonicalizedText, string signature, string publicKey, HashAlgorithm hashAlgorithm)
        {            
            VerificationResult vr = VerificationResult.BadFormat;
            RSACryptoServiceProvider rsa = PemHelper.GetPublicRsaKeyFromPem(publicKey);
            byte[] signatureHash = Convert.FromBase64String(signature);

            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    vr = VerifySignature_SHA1(ref canonicalizedText, signatureHash, rsa);
                    break;
                case HashAlgorithm.SHA256:
                    vr = VerifySignature_SHA256(ref canonicalizedText, signatureHash, rsa);
                    break;
            }
            return vr;
        }
        private static VerificationResult VerifySignature_SHA1(ref string canonicalizedText, byte[] signatureHash, RSACryptoServiceProvider rsa)
        {
            VerificationResult vr = VerificationResult.Bad;
            SHA1Managed sha = new SHA1Managed();
            byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(canonicalizedText));
            if (rsa.VerifyHash(hash, GetOid("SHA1"), signatureHash))
                vr = VerificationResult.Good;
            return vr;
        }
        private static VerificationResult VerifySignature_SHA256(ref string canonicalizedText, byte[] signatureHash, RSACryptoServiceProvider rsa)
        {
            VerificationResult vr = VerificationResult.Bad;
            SHA256Managed sha = new SHA256Managed();
            byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(canonicalizedText));
            if (rsa.VerifyHash(hash, GetOid("SHA256"), signatureHash))
                vr = VerificationResult.Good;
            return vr;
        }
        /// <summary>
        /// On the detected platform combination the plain name such as "SHA1" is passed through.
        /// Otherwise CryptoConfig maps it, for example "SHA256" to "2.16.840.1.101.3.4.2.1".
        /// </summary>
        private static string GetOid(string hashName)
        {
            bool is2003 = IsWin2003();
            if (is2003)
            {
                return hashName; // workaround for Window 2003-.NET 2.0 bug which doesn't map SHA1 or SHA256 properly
            }
            return CryptoConfig.MapNameToOID(hashName);
        }
        /// <summary>
        /// Values shorter than 65 characters come back unchanged. Longer ones are cut into chunks
        /// of about 65 characters; every line but the first gets fwsIndent plus two spaces, and
        /// every line but the last ends in CRLF. Example: a 130-character value with no fold
        /// character gives characters 0–64 on the first line and 65–129 indented on the second.
        /// </summary>
        public static string FoldHeaderValue(string headerValue, string fwsIndent, string foldCharacter)
        {
            if (headerValue.Length < 65)
                return headerValue;
            StringBuilder sb = new StringBuilder();
            int start = 0;
            int end = 0;

            while (start <= headerValue.Length)
            {
                end = start + 65;
                // The remainder is short enough to be written as the final line, without a CRLF.
                if (end >= headerValue.Length - 1)
                {
                    // The tail gets fwsIndent and two spaces unless it is the first line.
                    sb.AppendFormat("{0}{1}", start == 0 ? "" : fwsIndent + "  ", headerValue.Substring(start));
                    break;
                }

                if (foldCharacter.Length > 0)
                {
                    // With a fold character, the break moves back to its last occurrence inside
                    // the chunk, or forward to the next one. The break falls before that
                    // character, so it starts the next line. An occurrence at the chunk start is
                    // not used, which avoids an empty line.
                    int lastFoldIndex = headerValue.LastIndexOf(foldCharacter, end, end - start);
                    if (lastFoldIndex > start)
                        end = lastFoldIndex;
                    else
                    {
                        int nextFoldIndex = headerValue.IndexOf(foldCharacter, end);
                        if (nextFoldIndex != -1)
                            end = nextFoldIndex;
                    }
                }

                string currentLine = headerValue.Substring(start, end - start);
                string indent = (start == 0 ? "" : fwsIndent + "  ");
                sb.AppendFormat("{0}{1}\r\n", indent, currentLine);
                start = end;
            }

            return sb.ToString();
        }
    }

    #endregion Public Classes
}
