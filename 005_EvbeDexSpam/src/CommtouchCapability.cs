using System;

namespace EvbeDex.Spam
{
    /// <summary>
    /// Used for licensing
    /// </summary>
    [Flags]
    public enum CommtouchCapability
    {
        None = 0,
        AntiVirus = 1 << 0,
        AntiSpam = 1 << 1,
        /// <summary>
        /// Equals AntiVirus | AntiSpam.
        /// </summary>
        All = 3
    }
}
