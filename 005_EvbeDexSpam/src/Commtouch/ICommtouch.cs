/*
 * Contract for classifying a message file for its local and remote recipients under the given
 * Commtouch settings.
 */
namespace EvbeDex.Spam.Commtouch
{
    public interface ICommtouch
    {
        CommtouchMessageResult ProcessMessage(string messagePath, string[] localRecipients, string[] remoteRecipients, global::SmarterMail.Config.Spam.CommtouchSettings commtouchSettings);
    }
}
