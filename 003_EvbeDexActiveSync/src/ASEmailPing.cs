/*
 * Declares a void callback type that takes an email address and a path string.
 */
using System.Web;

namespace EvbeDex.ActiveSync
{
    public delegate void ASEmailPing(string emailAddress, string path);
}
