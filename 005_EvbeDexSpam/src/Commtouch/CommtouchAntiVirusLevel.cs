/*
 * Virus threat levels a classification maps to, from Virus down to NonVirus.
 */
namespace EvbeDex.Spam.Commtouch
{
    public enum CommtouchAntiVirusLevel
    {
        Virus,
        High,
        Medium,
        Unknown,
        NonVirus
    }
}
