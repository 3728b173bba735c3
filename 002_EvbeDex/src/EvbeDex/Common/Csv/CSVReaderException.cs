/*
 * Defines an ApplicationException subclass whose only constructor passes its message on.
 */
using System;

namespace EvbeDex.Common.Csv
{
    public class CSVReaderException : ApplicationException
    {
        public CSVReaderException(string message)
            : base(message)
        { }
    }
}
