/*
 * Spam verdict levels a classification maps to, from Confirmed down to Nonspam.
 */
namespace EvbeDex.Spam.Commtouch
{
    public enum CommtouchAntiSpamLevel
    {
        Confirmed, 
        Bulk,
        Suspected,
        Unknown,
        Nonspam
    }
}
