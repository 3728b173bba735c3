/*
 * Bundles a text with a character encoding and one of three transfer encodings.
 */
using System;
using System.Text;

namespace EvbeDex.Common.Text
{
    public class EncodedResult
    {
        public String text;
        public Encoding encoding;
        public TransferEncodings transferEncoding;

        public enum TransferEncodings { None, QuotedPrintable, Base64 };
    }
}
