using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace EvbeDex.MailSigning
{
    /// <summary>
    /// Reads the public RSA key of a key record's p= value.
    /// </summary>
    public class PemHelper
    {
        /// <summary>
        /// The key from base64 DER: a SubjectPublicKeyInfo or a bare PKCS#1 RSAPublicKey, with or
        /// without PEM armour and white space.
        /// </summary>
        public static RSACryptoServiceProvider GetPublicRsaKeyFromPem(string pem)
        {
            string base64 = Regex.Replace(Regex.Replace(pem, "-----[^-]+-----", ""), @"\s", "");
            byte[] der = Convert.FromBase64String(base64);
            int position = 0;
            ReadHeader(der, ref position, 0x30);
            int afterOuter = position;
            if (der[position] == 0x30)
            {
                // SubjectPublicKeyInfo: the algorithm, then a BIT STRING that holds RSAPublicKey.
                int algorithmLength = ReadHeader(der, ref position, 0x30);
                position += algorithmLength;
                ReadHeader(der, ref position, 0x03);
                position++; // unused bits
                ReadHeader(der, ref position, 0x30);
            }
            else
                position = afterOuter;
            RSAParameters parameters = new RSAParameters();
            parameters.Modulus = ReadInteger(der, ref position);
            parameters.Exponent = ReadInteger(der, ref position);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(parameters);
            return rsa;
        }

        /// <summary>Reads a tag and its length; returns the length</summary>
        private static int ReadHeader(byte[] der, ref int position, byte tag)
        {
            if (der[position++] != tag)
                throw new FormatException("Unexpected DER tag in the public key");
            int length = der[position++];
            if (length > 0x80)
            {
                int bytes = length & 0x7F;
                length = 0;
                while (bytes-- > 0)
                    length = (length << 8) | der[position++];
            }
            return length;
        }

        private static byte[] ReadInteger(byte[] der, ref int position)
        {
            int length = ReadHeader(der, ref position, 0x02);
            int start = position;
            position += length;
            while (length > 1 && der[start] == 0)
            {
                start++;
                length--;
            }
            byte[] value = new byte[length];
            Array.Copy(der, start, value, 0, length);
            return value;
        }
    }
}
