using System;
using System.Collections;
using System.Threading;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// Handles the GetDirectoryList request on the Ftp object.
	/// </summary>
	internal class GetDirListMethod : TimedMethod
	{
		/// <summary>
		/// Stays null until the worker thread finishes ReadDirItems; after a failure it holds the
		/// lines read before the error.
		/// </summary>
		internal Array m_DirList;

		#region Constructors

		/// <summary>
		/// Constructs a new GetDirListMethod.  
		/// </summary>
		/// <param name="ftp">Ftp object to issue the method</param>
		/// <param name="timeout">Timeout to use for the method</param>
		public GetDirListMethod( Ftp ftp, int timeout ) : base( ftp, timeout )
		{
			m_DirList = null;
		}

		#endregion

		#region Internal Methods

		internal override void Start()
		{
			// The worker must be started before base.Start so the timer it starts has a running
			// read to time.
			m_Thread = new Thread( new ThreadStart( Run ) );
			// A background thread does not keep the process alive if a listing hangs past
			// shutdown.
			m_Thread.IsBackground = true;
			m_Thread.Start();
			base.Start();
		}

		/// <summary>
		/// The worker thread function.
		/// </summary>
		public void Run()
		{
			Exception e = null;

			m_FtpClient.FireStateChanged( Ftp.States.GettingDirectoryList );

			//read the directory list from the socket
			m_DirList = ReadDirItems( ref e );

			if( e != null )
			{
				if( e is System.Net.Sockets.SocketException  )
				{
					//If we get these results, we may already know we have lost 
					//the connection.
					switch(((System.Net.Sockets.SocketException)e).ErrorCode)
					{
						// These socket error codes put the client into NotConnected; any other
						// failure leaves it Connected.
						case (int)System.Net.Sockets.SocketError.NetworkDown:
						case (int)System.Net.Sockets.SocketError.NetworkReset:
						case (int)System.Net.Sockets.SocketError.ConnectionAborted:
						case (int)System.Net.Sockets.SocketError.ConnectionReset:
						case (int)System.Net.Sockets.SocketError.NotConnected:
							Done( e, Ftp.States.NotConnected );
							return;
					}
				}
				Done( e, Ftp.States.Connected );
				return;
			}		

			//wait for the complete response to come
			int code = 0;
			string msg = "";
			// The listing has been read off the data socket; the reply on the control connection
			// still has to be taken before Done is called.
			ReadResponse( ref msg, ref code );
			

			//if it's not a success code, fire an exception.
			if( code < 200 || code > 299 )
			{
				// Only 2xx replies count as success; anything else is reported with the server's
				// text and code while the state stays Connected.
				Done( new Weldatia.Net.ProtocolException( msg, code ), Ftp.States.Connected );
				return;
			}

			//We are done...
			Done( null, Ftp.States.Connected );
		}

		/// <summary>
		/// This method reads a line at a time from the directory list port.
		/// As each line comes in, it calls FireDirectoryItem with the new line.
		/// </summary>
		/// <param name="Status">Returns status of execution</param>
		/// <returns>Returns array of directory list items</returns>
		internal Array ReadDirItems(ref Exception Status)
		{
			ArrayList dirLines = new ArrayList();

			try 
			{
				// Each Receive fills at most 1000 bytes; LineBuffer joins lines that span two
				// reads.
				byte[] buf = new byte[1000];
				int n;
				char[] dataChars;
				LineBuffer lb = new LineBuffer();
				System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
				string line;
				while( (n=m_FtpClient.m_DataSocket.Receive( buf, buf.Length, 
					System.Net.Sockets.SocketFlags.None)) > 0 )
				{
					//Restart the throw on timeout timer since more data is coming. 
					//This way big transfers can take longer than the 
					//send and receive timeout to complete.
					RestartTimer();

					// Bytes are decoded as ASCII, so any byte above 0x7F in a listing turns into
					// '?'.
					dataChars = ascii.GetChars(buf,0,n);
					string s = new string(dataChars);
					lb.Write(s);
					while((line = lb.ReadLine())!=null)
					{
						// An empty line stops this inner loop for the current chunk only; the
						// outer loop keeps receiving.
						if(line.Length == 0)
							break;
						m_FtpClient.FireDebug(line, Weldatia.Net.DebugModes.Verbose );
						m_FtpClient.FireDirectoryItem(line);
						dirLines.Add( line );
					}
				}
				// The loop ends when Receive returns 0, which means the peer closed the data
				// connection.
				if(n == -1)
					Status = new Exception("Value -1 returned from Socket.Receive");

				return dirLines.ToArray();
			}
			catch(Exception ex)
			{
				// On any exception the caller still gets the lines gathered so far, along with the
				// exception in Status.
				Status = ex;
				return dirLines.ToArray();
			}
		}
		#endregion
	}
}
