namespace EvbeDex.Common.Text {
    /// <summary>
    /// Enumeration of possible values for the encodings for MimeHeader values
    /// </summary>
    public enum EncodingSubtype {
        /// <summary>
        /// B is 0, the default of an uninitialised field. B names Base64 encoded-words and Q names
        /// the quoted-printable style of mail header encoding.
        /// </summary>
        B,
        Q,
    }
}
