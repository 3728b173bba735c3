/*
 * Turns a string shaped "=?name?subtype?text?=" into a Word that carries the text together with
 * how it is encoded. Parse first tries the name as a framework Encoding and otherwise as a
 * Charset, then calls the constructor that sets only that one of the two fields, leaving the other
 * null or default.
 */
using System;
using System.Text;

namespace EvbeDex.Common.Text
{
    public class Word
    {
        public Charset Charset;
        public Encoding Encoding;
        public EncodingSubtype SubType;
        public string Text;

        public Word()
        {
        }

        public Word(Encoding encoding, EncodingSubtype subType, string text)
        {
            this.Encoding = encoding;
            this.SubType = subType;
            this.Text = text;
        }

        public Word(Charset charset, EncodingSubtype subType, string text)
        {
            this.Charset = charset;
            this.SubType = subType;
            this.Text = text;
        }

        public static Word Parse(string text)
        {
            // Exactly five parts are required, so a text segment that itself contains '?' fails
            // the length check and throws.
            string[] split = text.Split(new char[] { '?' });

            if (split.Length != 5)
                throw new Exception("Invalid word: " + text);

            if (split[0] != "=" || split[4] != "=")
                throw new Exception("Invalid word: " + text);

            Encoding encoding = null;
            Charset charset = Charset.None;
            try
            {
                encoding = Encoding.GetEncoding(split[1]);
            }
            catch
            {
                // This runs only when the framework rejects the name; a Charset.None result leads
                // to the "Unknown charset" throw below.
                charset = TextEncodingConverter.GetCharset(split[1]);
            }

            EncodingSubtype subType = TextEncodingConverter.ParseEncodingSubType(split[2]);

            if (encoding != null)
                return new Word(encoding, subType, split[3]);
            else if (charset != Charset.None)
                return new Word(charset, subType, split[3]);
            else
                throw new Exception("Unknown charset: " + split[1]);
        }
    }
}
