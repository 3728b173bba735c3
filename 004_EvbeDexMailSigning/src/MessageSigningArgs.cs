namespace EvbeDex.MailSigning
{
    /// <summary>
    /// Contains arguments related to DKIM signing
    /// </summary>
    public class MessageSigningArgs
    {
        /// <summary>
        /// The defaults sign every non-repeating header, and the specified list is empty, not null.
        /// </summary>
        public MessageSigningHeaderOptions headerOption = MessageSigningHeaderOptions.AllNonRepeatable;
        public string[] specifiedHeaders = new string[0];
    }
}
