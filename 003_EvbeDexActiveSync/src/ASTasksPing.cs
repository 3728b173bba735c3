/*
 * Declares a void callback type that takes one email address string.
 */
using System.Web;

namespace EvbeDex.ActiveSync
{
    public delegate void ASTasksPing(string emailAddress);
}
