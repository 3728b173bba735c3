using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace EvbeDex.Common.Csv
{
    /// <summary>
    /// Writes rows to a stream. Headers are not written automatically, so call WriteHeader before
    /// the first row if a header line is wanted.
    /// </summary>
    public class CsvWriter
    {
        private readonly StreamWriter outputWriter;

        /// <summary>
        /// Holds the headers of the CSV File
        /// </summary>
        public List<string> Headers { get; private set; }

        public CsvWriter(Stream outputStream)
        {
            outputWriter = new StreamWriter(outputStream);
            Headers = new List<string>();
        }

        /// <summary>
        /// Writes the items with commas in between each item
        /// </summary>
        /// <param name="items"></param>
        public void Write(List<string> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                outputWriter.Write(GetCsvFormattedItem(items[i]));
                
                if (i != items.Count - 1)
                    outputWriter.Write(',');
            }
            outputWriter.Write(Environment.NewLine);
        }

        /// <summary>
        /// Write the Write any objects public properties as columns in the CSV
        /// </summary>
        /// <param name="toWrite"></param>
        public void Write(object toWrite)
        {
            PropertyInfo[] properties = toWrite.GetType().GetProperties();
            for (int i = 0; i < properties.Length; i++)
            {
                object value = properties[i].GetValue(toWrite, null);
                outputWriter.Write(GetCsvFormattedItem(value == null ? "" : value.ToString()));
                if (i != properties.Length - 1)
                    outputWriter.Write(',');
            }
            outputWriter.Write(Environment.NewLine);
        }

        /// <summary>
        /// Writes the CSV header.
        /// </summary>
        public void WriteHeader()
        {
            for (int i = 0; i < Headers.Count; i++ )
            {
                outputWriter.Write(GetCsvFormattedItem(Headers[i]));
                
                if (i != Headers.Count - 1)
                    outputWriter.Write(',');
            }
            outputWriter.Write(Environment.NewLine);
        }

        /// <summary>
        /// Gets the correctly formatted CSV representation of the item passed in
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string GetCsvFormattedItem(string input)
        {
            if (input.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) == -1)
            {
                return input;
            }

            //handle double quotes
            if (input.IndexOf('"') > -1)
                input = input.Replace("\"", "\"\"");

            //wrap data holding commas, quotes or line breaks
            if (input.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) > -1)
                input = String.Format("\"{0}\"", input);

            return input;
        }

        /// <summary>
        /// Closing the StreamWriter also closes the stream passed to the constructor.
        /// </summary>
        public void Close()
        {
            outputWriter.Flush();
            outputWriter.Close();
        }
    }
}
