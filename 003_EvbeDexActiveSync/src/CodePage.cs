using System.Collections.Generic;
using System.Linq;

namespace EvbeDex.ActiveSync
{
    public class CodePage
    {
        public string Name;
        /// <summary>
        /// Both lookups must hold the same pairs; the writer reads only words.
        /// </summary>
        public Dictionary<byte, string> tokens = new Dictionary<byte, string>();//key = token, value = word
        public Dictionary<string, byte> words = new Dictionary<string, byte>();//key = word, value = token

        /// <summary>
        /// Constructor
        /// </summary>
        public CodePage(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Fills the word lookup from the token lookup
        /// </summary>
        public void CreateReverse()
        {
            foreach (byte by in tokens.Keys)
            {
                words[tokens[by]] = by;
            }
        }
    }
}
