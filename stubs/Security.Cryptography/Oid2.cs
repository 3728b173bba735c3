// Stand-in for the outside security library's Oid2 that part 004 calls, which no registry
// here serves: the one call, doing on this runtime what it is for.
using System.Security.Cryptography;

namespace Security.Cryptography
{
    public static class Oid2
    {
        /// <summary>
        /// Makes the SHA-2 hash names known by their OIDs, so that RSA signing and verifying
        /// with CryptoConfig.MapNameToOID("SHA256") and the like find them.
        /// </summary>
        public static void RegisterSha2OidInformationForRsa()
        {
            CryptoConfig.AddOID("2.16.840.1.101.3.4.2.1", "SHA256", "sha256", "System.Security.Cryptography.SHA256");
            CryptoConfig.AddOID("2.16.840.1.101.3.4.2.2", "SHA384", "sha384", "System.Security.Cryptography.SHA384");
            CryptoConfig.AddOID("2.16.840.1.101.3.4.2.3", "SHA512", "sha512", "System.Security.Cryptography.SHA512");
        }
    }
}
