using System;
using System.Threading;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// Sends REST so that the next transfer starts at a byte offset; the server must answer 350.
	/// </summary>
	internal class RestartMethod : TimedMethod
	{
		private int m_Position;

		public RestartMethod(Ftp ftp, int position, int timeout) : base(ftp, timeout)
		{
			m_Position = position;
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
			try
			{
				int code = 0;
				string message = "";
				SendCommand("REST " + m_Position + "\r\n");
				ReadResponse(ref message, ref code);
				Done(code == 350 ? null : new ProtocolException(message, code), Ftp.States.Connected);
			}
			catch (Exception e)
			{
				Done(e, Ftp.States.Connected);
			}
		}
	}
}
