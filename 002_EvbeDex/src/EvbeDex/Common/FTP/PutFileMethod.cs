/*
 * Uploads a stream over an FTP data connection as a timed method that runs on a background thread.
 * Start launches Run, which first sets the transfer type. When there is a restart offset, Run
 * sends it and seeks the source to it, then opens the data socket with the command. WriteFile
 * sends the stream in 8 KB blocks, resetting the timer and reporting cumulative progress, and then
 * shuts the socket. Run then reads the server reply and treats any code outside 200–299 as a
 * protocol error. Every path ends in Done with the state the client should return to.
 */
namespace EvbeDex.Common.FTP
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Threading;
	using Weldatia.Net;
	using Weldatia.Net.Sockets;


    internal class PutFileMethod : TimedMethod
	{
		private string m_Command;
		private Weldatia.Net.Sockets.Socket m_DataSocket;
		private Stream m_SrcStream;
		/// <summary>
		/// Byte offset to resume from; zero means the restart step is skipped and the upload starts
		/// at the beginning.
		/// </summary>
		private int m_RestartPosition;

		public PutFileMethod(Ftp ftp, string cmd, Stream source, int timeout)
			: base(ftp, timeout)
		{
			this.m_DataSocket = null;
			this.m_SrcStream = source;
			this.m_Command = cmd;
			this.m_RestartPosition = 0;
		}

		public PutFileMethod(Ftp ftp, string cmd, Stream source, int timeout, Weldatia.Net.AsyncResult ar)
			: base(ftp, timeout, ar)
		{
			this.m_DataSocket = null;
			this.m_SrcStream = source;
			this.m_Command = cmd;
			this.m_RestartPosition = 0;
		}
		
		public PutFileMethod(Ftp ftp, string cmd, Stream source, int restart, int timeout)
			: base(ftp, timeout)
		{
			this.m_DataSocket = null;
			this.m_SrcStream = source;
			this.m_Command = cmd;
			this.m_RestartPosition = restart;
		}

		public PutFileMethod(Ftp ftp, string cmd, Stream source, int restart, int timeout, Weldatia.Net.AsyncResult ar)
			: base(ftp, timeout, ar)
		{
			this.m_DataSocket = null;
			this.m_SrcStream = source;
			this.m_Command = cmd;
			this.m_RestartPosition = restart;
		}

		override internal void Start()
		{
			this.m_Thread = new Thread(new ThreadStart(Run));
			this.m_Thread.IsBackground = true;
			this.m_Thread.Start();
			base.Start();
		}

		internal void Run()
		{
			Exception exception = null;

			try
			{
				TimedMethod method;
				method = new SetTypeMethod(m_FtpClient, m_FtpClient.TransferType, m_Timeout);
				method.Start();
				if (m_RestartPosition > 0)
				{
					method = new RestartMethod(m_FtpClient, m_RestartPosition, m_Timeout);
					method.Start();
					// The local read position must match the offset sent to the server, so the
					// source stream has to be seekable.
					m_SrcStream.Seek(m_RestartPosition, System.IO.SeekOrigin.Begin);
				}

				method = new GetDataSocketMethod(m_FtpClient, m_Command, m_Timeout);
				method.Start();
				m_DataSocket = ((GetDataSocketMethod)method).m_DataSocket;
				if (m_DataSocket == null)
				{
					throw new Exception("Could not open data socket, do you have write permission?");
				}

				m_FtpClient.FireStateChanged(Ftp.States.PuttingFile);

				int responseType = 0;
				string responseDescription = "";

				WriteFile();

				ReadResponse(ref responseDescription, ref responseType);
				// Only a 2xx reply counts as success. For example, 226 passes, while 550 becomes a
				// ProtocolException that is handed to Done.
				if ((responseType < 200) || (responseType > 299))
				{
					exception = new Weldatia.Net.ProtocolException(responseDescription, responseType);
				}
			}
			catch (System.Net.Sockets.SocketException se)
			{
				// Connection-level failures leave the client NotConnected; any other socket error
				// leaves it Connected.
				switch (se.ErrorCode)
				{
					case (int)SocketError.NetworkDown:
					case (int)SocketError.NetworkReset:
					case (int)SocketError.ConnectionAborted:
					case (int)SocketError.ConnectionReset:
					case (int)SocketError.NotConnected:
						Done(se, Ftp.States.NotConnected);
						return;
					default:
						Done(se, Ftp.States.Connected);
						return;
				}
			}
			catch (Exception ex)
			{
				Done(ex, Ftp.States.Connected);
				return;
			}
			Done(exception, Ftp.States.Connected);
		}

		internal void WriteFile()
		{
			byte[] block = new byte[8192];
			int size;
			int bytesTransferred;
			int total = 0;

			while ((size=m_SrcStream.Read(block, 0, block.Length))>0)
			{
				// The timer is reset for each block, so the timeout limits the wait between
				// blocks, not the whole upload.
				RestartTimer();
				bytesTransferred = m_DataSocket.Send(block,0,size,System.Net.Sockets.SocketFlags.None);
				if(bytesTransferred != size)
				{
					throw new Exception("Value " + bytesTransferred +
						" returned from Socket.Send");
				}
				total += size;
				// Progress is the running total sent by this call and does not include the restart
				// offset.
				m_FtpClient.FireProgress(total);
			}

			m_DataSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
			m_DataSocket.Close();
		}		
	}
}
