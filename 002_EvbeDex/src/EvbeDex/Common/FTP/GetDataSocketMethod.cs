/*
 * Runs the passive-mode setup on a background thread. It sends PASV, connects a new socket to the
 * host and port in the 227 reply, then sends the given command and keeps the socket only if the
 * answer is 1xx. Every outcome, error or not, is reported through Done with the state Connected,
 * and a socket that is not handed over is closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// Opens a passive data connection (PASV) and sends the command that uses it. On a 1xx
	/// answer m_DataSocket holds the open connection; otherwise it stays null.
	/// </summary>
	internal class GetDataSocketMethod : TimedMethod
	{
		private string m_Command;
		internal Weldatia.Net.Sockets.Socket m_DataSocket;

		public GetDataSocketMethod(Ftp ftp, string command, int timeout) : base(ftp, timeout)
		{
			m_Command = command;
		}

		internal override void Start()
		{
			m_Thread = new Thread(new ThreadStart(Run));
			m_Thread.IsBackground = true;
			m_Thread.Start();
			base.Start();
		}

		public void Run()
		{
			Weldatia.Net.Sockets.Socket socket = null;
			try
			{
				int code = 0;
				string reply = "";
				SendCommand("PASV\r\n");
				ReadResponse(ref reply, ref code);
				if (code != 227)
				{
					Done(new ProtocolException(reply, code), Ftp.States.Connected);
					return;
				}
				// 227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)
				string[] numbers = reply.Substring(reply.IndexOf('(') + 1, reply.IndexOf(')') - reply.IndexOf('(') - 1).Split(',');
				IPAddress address = IPAddress.Parse(string.Join(".", numbers, 0, 4));
				int port = int.Parse(numbers[4]) * 256 + int.Parse(numbers[5]);
				socket = new Weldatia.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// The data connection is opened before the command is sent, so the server already
				// has it when its 1xx reply is read.
				socket.Connect(new IPEndPoint(address, port));
				// A missing CRLF is appended, and one already present is not doubled.
				SendCommand(m_Command.EndsWith("\r\n") ? m_Command : m_Command + "\r\n");
				ReadResponse(ref reply, ref code);
				if (code < 100 || code > 199)
				{
					socket.Close();
					Done(new ProtocolException(reply, code), Ftp.States.Connected);
					return;
				}
				m_DataSocket = socket;
				Done(null, Ftp.States.Connected);
			}
			catch (Exception e)
			{
				if (socket != null)
					socket.Close();
				Done(e, Ftp.States.Connected);
			}
		}
	}
}
