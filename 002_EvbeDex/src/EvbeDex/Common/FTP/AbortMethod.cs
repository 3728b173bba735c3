using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// This class is used to Abort the download or upload, or tell the remote FTP server to flush to this session, depending
	/// on where we are in the transfer.
	/// </summary>
	class AbortMethod : TimedMethod
	{
		/// <summary>
		/// Sends ABOR on the control socket and reports through Done. Per the FTP reply classes, a
		/// first reply outside 400–499 ends at once with a ProtocolException. Otherwise a second
		/// reply, the closing one, is read.
		/// </summary>
		public AbortMethod(Ftp ftp, int timeout)
			:base(ftp, timeout)
		{
		}

		public AbortMethod(Ftp ftp, int timeout, AsyncResult ar)
			:base(ftp, timeout, ar)
		{
		}

		override internal void Start()
		{
			this.m_Thread = new Thread(new ThreadStart(this.Run));
			this.m_Thread.IsBackground = true;
			this.m_Thread.Start();
			base.Start();
		}

		public void Run()
		{
			try
			{
				ASCIIEncoding asen = new ASCIIEncoding();
				byte[] byteCommand;
				char[] charCommand;
				string command;
				command = "ABOR\r\n";
				charCommand = command.ToCharArray();
				byteCommand = new byte[charCommand.Length];
				asen.GetBytes(charCommand, 0, charCommand.Length, byteCommand, 0);
				// RFC 959 4.1.3: Telnet IP, then the Synch (IAC as urgent data, then DM), then ABOR,
				// so that a server busy with a transfer sees it. The running transfer leaves the
				// replies to this method.
				m_FtpClient.Aborting = true;
				m_FtpClient.ControlSocket.Send(new byte[] { 255, 244 });
				m_FtpClient.ControlSocket.Send(new byte[] { 255 }, SocketFlags.OutOfBand);
				m_FtpClient.ControlSocket.Send(new byte[] { 242 });
				m_FtpClient.ControlSocket.Send(byteCommand);
				int code = 0;
				string response = "";
				ReadResponse(ref response, ref code);
				if (code < 400 || code > 499)
				{
					Done(new ProtocolException(response,code), Ftp.States.Connected);
					return;
				}
				ReadResponse(ref response, ref code);
			}
			catch (SocketException e)
			{
				switch(e.ErrorCode)
				{
					// These Winsock codes mean the network or connection is gone, so the state
					// becomes NotConnected. Any other socket error keeps the state Connected.
					case (int)SocketError.NetworkDown:
						Done(e, Ftp.States.NotConnected);
						break;
					case (int)SocketError.NetworkReset:
						Done(e, Ftp.States.NotConnected);
						break;
					case (int)SocketError.ConnectionAborted:
						Done(e, Ftp.States.NotConnected);
						break;
					case (int)SocketError.ConnectionReset:
						Done(e, Ftp.States.NotConnected);
						break;
					case (int)SocketError.NotConnected:
						Done(e, Ftp.States.NotConnected);
						break;
					default:
						Done(e, Ftp.States.Connected);
						break;
				}
				return;
			}
			catch (Exception e)
			{
				Done(e, Ftp.States.Connected);
				return;
			}
			Done(null, Ftp.States.Connected);
		}
	}
}
