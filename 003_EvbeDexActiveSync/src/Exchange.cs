/*
 * Serializable data holders pairing a request to move a message between folders with the result of
 * that move.
 */
using System;

namespace EvbeDex.ActiveSync
{
    [Serializable]
    public class MoveRequest
    {
        public string SrcMsgId;
        public string SrcFldId;
        public string DstFldId;
    }

    [Serializable]
    public class MoveResponse
    {
        public string SrcMsgId;
        public string DstMsgId;
        public MoveStatus Status;
    }
}
