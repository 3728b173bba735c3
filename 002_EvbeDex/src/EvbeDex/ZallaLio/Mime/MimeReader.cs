using System.Collections.Generic;
using System.IO;

namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// Reads a message file into its header and its tree of parts.
    /// </summary>
    public class MimeReader
    {
        public string FilePath { get; private set; }

        /// <summary>
        /// The whole message as its top part
        /// </summary>
        public MimePart Message { get; private set; }

        public MimeReader(string path)
        {
            FilePath = path;
            Message = new MimePart(File.ReadAllText(path, MimePart.Raw));
        }

        public MimeHeader Header
        {
            get { return Message.Header; }
        }

        /// <summary>
        /// A new reader over the message file; the caller closes it
        /// </summary>
        public StreamReader GetStreamReader()
        {
            return new StreamReader(FilePath);
        }
    }
}
