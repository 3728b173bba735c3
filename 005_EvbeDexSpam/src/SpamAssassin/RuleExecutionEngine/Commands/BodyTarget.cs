namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands
{
    // In the future, as appropriate for the rule, we can 
    // choose to handle HTML targets using their rendered
    // bodies.  This should work (in theory) for any rule
    // that is not head-specific.
    public enum BodyTarget
    {
        // Body                      = 'body'        = Body with HTML decoded, all HTML entities converted to their 
        //                                             non-HTML versions when possible, and various URL encodings 
        //                                             converted to their actual characters (this is the default 
        //                                             matching target)
        Body,

        // Raw Body                  = 'rawbody'     = Body with HTML code left in, no decoding of entities, and no 
        //                                             conversion of URLI encodings
        RawBody,
        // Body and URIs                                = the body as above together with the message's URIs
        RawBodyAndUri
    }
}
