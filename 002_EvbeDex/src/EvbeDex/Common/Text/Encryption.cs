/*
 * Checks a Base64 RSA signature over a text string against a public key embedded in the code,
 * returning true only when the signature matches: the text is encoded as UTF-8, hashed with MD5,
 * and that hash is verified with PKCS#1 v1.5 padding.
 */
#region Using Directives

using System;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace EvbeDex.Common.Text
{
    /// <summary>
    /// Encryption methods
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Verify the encryption of a text string along with it's signature 
        /// </summary>
        /// <param name="text">Text to verify</param>
        /// <param name="signature">Signature to verify it with</param>
        /// <returns>If the item was successfully verified</returns>
        public static bool Verify(string text, string signature)
        {
            CspParameters csp = new CspParameters();
            // Uses the machine-level key container rather than one in the current user's profile.
            csp.Flags = CspProviderFlags.UseMachineKeyStore;
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(csp);
            RSA.FromXmlString("<RSAKeyValue><Modulus>xhO0XMwn8scNsNOzz+Kv25rjDEfxI74qcuqWv9BdS1HnGQaxSfSoebCvbEyxrGnzwJuGchWxMPDb66gNyT3kWGiid3xmVc8bQ+46lHAUYT0vgSa+i/w57a/rKv91b/KVKfKZWIvDuPsUU4MmXFTt3uSX0CY9kLFubiHHaTkOALE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

            byte[] buffUTF = Encoding.UTF8.GetBytes(text);
            MD5 md = new MD5CryptoServiceProvider();
            byte[] hash = md.ComputeHash(buffUTF);

            RSAPKCS1SignatureDeformatter RSADeformatter = new RSAPKCS1SignatureDeformatter();
            RSADeformatter.SetKey(RSA);
            // Must name the same algorithm that produced hash, because verification checks the
            // signature against a digest of that type.
            RSADeformatter.SetHashAlgorithm("MD5");
            // Malformed Base64 makes this throw FormatException instead of returning false.
            byte[] signd = Convert.FromBase64String(signature);

            return RSADeformatter.VerifySignature(hash, signd);
        }
    }
}
