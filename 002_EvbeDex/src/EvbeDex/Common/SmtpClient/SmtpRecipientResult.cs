namespace EvbeDex.Common.SmtpClient
{
    /// <summary>
    /// The outcome of delivering to one recipient
    /// </summary>
    public class SmtpRecipientResult
    {
    }
}
