/*
 * Sends an FTP DELE command for one path on a background thread and reports the result through
 * Done, along with the connection state to leave the client in. Start launches that thread before
 * calling the base Start.
 */
using System;
using System.Net.Sockets;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// Deletes a file on the server to which you are connected, plus it adds timeout functionality.
	/// </summary>
	internal class DeleteFileMethod: TimedMethod
	{
		#region Private Members

		private string m_Directory;

		#endregion

		#region Constructors

		public DeleteFileMethod(Ftp ftp, string dirname, int timeout): base(ftp, timeout)
		{
			m_Directory = dirname;
		}

		public DeleteFileMethod(Ftp ftp, string dirname, int timeout, AsyncResult ar): 
			base(ftp, timeout, ar)
		{
			m_Directory = dirname;
		}

		#endregion

		#region Methods

		internal override void Start()
		{
			m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
			m_Thread.IsBackground = true;
			m_Thread.Start();
			base.Start();
		}

		public void Run()
		{
			try
			{
				int result=0;
				string message = "";

                SendCommand("DELE " + m_Directory + "\r\n");
				ReadResponse(ref message, ref result);
				// Any reply code outside 2xx, such as 550, is reported as a ProtocolException with
				// the server message, and the session stays Connected.
				if (result < 200 || result > 299)
				{
					Done(new ProtocolException(message, result), Ftp.States.Connected);
					return;
				}
			}
			catch (SocketException ex)
			{
				switch (ex.ErrorCode)
				{
					// These socket errors mean the connection is gone, so the state falls to
					// NotConnected.
					case (int)SocketError.NetworkDown: case (int)SocketError.NetworkReset: case (int)SocketError.ConnectionAborted: case (int)SocketError.ConnectionReset: case (int)SocketError.NotConnected:
						Done(ex, Ftp.States.NotConnected);
						break;
					default:
						Done(ex, Ftp.States.Connected);
						break;
				}
				return;
			}
            catch (Exception ex)
			{
			    Done(ex, Ftp.States.Connected);
				return;
			}


			// Reached only after a 2xx reply.
			Done(null, Ftp.States.Connected);
		}

		#endregion
	}
}
