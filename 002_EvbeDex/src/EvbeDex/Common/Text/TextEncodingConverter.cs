using System;

namespace EvbeDex.Common.Text
{
    /// <summary>
    /// Reads the charset and encoding names of RFC 2047 encoded words.
    /// </summary>
    public class TextEncodingConverter
    {
        /// <summary>
        /// "iso-8859-2", "windows-1250" or "koi8-r" as a Charset; Charset.None when unknown
        /// </summary>
        public static Charset GetCharset(string name)
        {
            Charset charset;
            if (name != null && Enum.TryParse(name.Replace('-', '_'), true, out charset) && Enum.IsDefined(typeof(Charset), charset))
                return charset;
            return Charset.None;
        }

        /// <summary>
        /// "B" or "Q", in either case
        /// </summary>
        public static EncodingSubtype ParseEncodingSubType(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "B":
                    return EncodingSubtype.B;
                case "Q":
                    return EncodingSubtype.Q;
                default:
                    throw new Exception("Unknown encoding: " + name);
            }
        }
    }
}
