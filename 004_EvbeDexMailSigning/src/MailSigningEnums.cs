namespace EvbeDex.MailSigning
{
    /// <summary>
    /// c= values: simple and relaxed for DKIM, simple and nofws for DomainKeys
    /// </summary>
    public enum CanonicalizationAlgorithm
    {
        Simple,
        Relaxed,
        NoFws
    }

    /// <summary>
    /// k= values; RSA first, so that a key record without k= means rsa
    /// </summary>
    public enum KeyType
    {
        RSA,
        Unkown
    }

    /// <summary>a=rsa-sha1 and a=rsa-sha256</summary>
    public enum HashAlgorithm
    {
        SHA1,
        SHA256
    }

    /// <summary>q=dns</summary>
    public enum PublicKeyQueryMethod
    {
        Dns
    }

    public enum VerificationResult
    {
        Good,
        Bad,
        NoKey,
        NoSignature,
        BadFormat,
        NonParticipant,
        Error
    }

    /// <summary>Which header fields a signature covers</summary>
    public enum MessageSigningHeaderOptions
    {
        All,
        AllNonRepeatable,
        AllSpecified,
        AllExceptSpecified
    }
}
