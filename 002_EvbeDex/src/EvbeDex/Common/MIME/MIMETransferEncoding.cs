namespace EvbeDex.Common.MIME
{
    /// <summary>
    /// Content transfer encodings; the numbers index MimeMessageCreator's
    /// ContentTransferEncodingLookup ("7bit", "quoted-printable", "base64", "8bit").
    /// </summary>
    public enum MIMETransferEncoding
    {
        SevenBit = 0,
        QP = 1,
        B64 = 2,
        /// <summary>
        /// Raw 8-bit text
        /// </summary>
        None = 3
    }
}
