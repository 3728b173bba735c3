using System;
using System.Linq;
using System.IO;

namespace EvbeDex.Common
{
    public class FileHelper
    {
        /// <summary>
        /// Removes all invalid file name characters from a filename and returns the clean version
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string RemoveInvalidCharactersFromFilename(string filename)
        {
            // Each invalid character becomes '_', so the length is unchanged. A null filename
            // throws.
            char[] chars = Path.GetInvalidFileNameChars();
            foreach (char c in chars)
                filename = filename.Replace(c, '_');
            return filename;
        }

    }
}
