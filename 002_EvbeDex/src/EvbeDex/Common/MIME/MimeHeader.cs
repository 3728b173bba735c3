using System;

namespace EvbeDex.Common.MIME
{
    /// <summary>
    /// One header line of a MIME message, stored under its lower-cased key.
    /// </summary>
    public class MimeHeader : IComparable<MimeHeader>
    {
        public string Key;
        public string Value;

        public MimeHeader(string Key, string Value)
        {
            this.Key = Key;
            this.Value = Value;
        }

        public string HashKey
        {
            get { return Key.ToLowerInvariant(); }
        }

        public int CompareTo(MimeHeader other)
        {
            return string.CompareOrdinal(HashKey, other.HashKey);
        }

        public override string ToString()
        {
            return Key + ": " + Value;
        }
    }
}
