/*
 * Serializable carrier for an initialization outcome: whether it failed, and the error text.
 */
using System;

namespace EvbeDex.Spam.Commtouch
{
    [Serializable]
    public class CommtouchInitializationResult
    {
        public bool IsErrored { get; set; }
        public string ErrorText { get; set; }
    }
}
