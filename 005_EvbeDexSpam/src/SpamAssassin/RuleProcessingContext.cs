/*
 * Bundles the parsed message with a string-keyed dictionary of rule results, and is handed to each
 * command's Execute. The dictionary is held by reference, so every holder sees its changes.
 */
#region

using System.Collections.Generic;

#endregion

namespace EvbeDex.Spam.SpamAssassin
{
    public class RuleProcessingContext
    {
        public MessageContext Message { get; set; }
        public Dictionary<string, bool> CurrentResults { get; set; }

        public RuleProcessingContext(MessageContext parsedMessage, Dictionary<string, bool> currentResults)
        {
            Message = parsedMessage;
            CurrentResults = currentResults;
        }
    }
}
