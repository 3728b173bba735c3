using System;
using System.IO;
using System.Text;

namespace EvbeDex.Common
{
	/// <summary>
	/// Extends System.IO.StreamReader to clean up the resource automatically and ensure it is destroyed properly.
	/// </summary>
	public class DisposableStreamReader : StreamReader, IDisposable
	{
		#region Constructors
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( Stream stream ) : base( stream ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( string path ) : base( path ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( Stream stream, bool detectEncodingFromByteOrderMarks ) : base( stream, detectEncodingFromByteOrderMarks ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( Stream stream, Encoding encoding ) : base( stream, encoding ) { }

		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( string path, bool detectEncodingFromByteOrderMarks ) : base( path, detectEncodingFromByteOrderMarks ) { }

		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( string path, Encoding encoding ) : base( path, encoding ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks ) : base( stream, encoding, detectEncodingFromByteOrderMarks ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( string path, Encoding encoding, bool detectEncodingFromByteOrderMarks ) : base( path, encoding, detectEncodingFromByteOrderMarks ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader( Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize ) : base( stream, encoding, detectEncodingFromByteOrderMarks, bufferSize ) { }
		
		/// <summary>
		/// Base class override constructor
		/// </summary>
		public DisposableStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize) : base(path, encoding, detectEncodingFromByteOrderMarks, bufferSize) { }
		#endregion
		
		#region Other Functions
		/// <summary>
		/// Opens the file and returns its contents as a string
		/// </summary>
		/// <param name="filename">Full path to the file to open</param>
		/// <returns>Contents of file as a string</returns>
		public static string ReadFile(string filename)
		{
			// Closing happens in the using block, so the file handle is released even when
			// ReadToEnd throws.
			string sRet=string.Empty;

			using (DisposableStreamReader sr = new DisposableStreamReader(filename))
			{
				sRet=sr.ReadToEnd();
			}

			return sRet;
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Closes this object and frees system resources
		/// </summary>
		public void Dispose()
		{
			// Errors from Close are swallowed so that leaving a using block never throws.
			try
			{
				this.Close();
			}
			catch
			{}
		}

		#endregion
    }
}
