/*
 * Sends one prepared MIME message over an open SMTP connection from a background thread: MAIL
 * FROM, one RCPT TO per recipient, DATA, the message body line by line, then the end-of-data
 * marker. Each reply is checked against its expected class: 2xx after MAIL FROM and after the
 * body, 3xx after DATA. An unexpected code ends the run through Done with a ProtocolException,
 * while a rejected recipient only raises the invalid-recipient event and sending continues. Socket
 * errors that mean the link is lost report NotConnected; other failures leave the state Connected.
 */
using System;
using System.Threading;
using EvbeDex.Common.Text;
using Weldatia.Net;
namespace Weldatia.Net
{
	internal class SendMessageMethod : TimedMethod
	{
		private Weldatia.Net.Mime.Message m_Message;
		private int m_Timeout;
		
		public SendMessageMethod(Smtp smtp, Weldatia.Net.Mime.Message message, int Timeout) : base(smtp, null)
		{
			m_Message = message;
			m_Timeout = Timeout;
		}

		public SendMessageMethod(Smtp smtp, Weldatia.Net.Mime.Message message, int Timeout, AsyncResult ar) : base(smtp, ar)
		{
			m_Message = message;
			m_Timeout = Timeout;
		}

		internal override void Start()
		{
			m_Thread = new Thread(new ThreadStart(Execute));
			m_Thread.IsBackground = true;
			m_Thread.Start();
			StartTimer(m_Timeout);
			Wait();
		}

		private void Execute()
		{
			try
			{
				string response = null;
				int code = 0;

				m_Smtp.FireStateChanged(Smtp.States.SendingMessage);

				Weldatia.Net.Mime.EmailAddress fromAddress = new Weldatia.Net.Mime.EmailAddress();
				fromAddress.Text = m_Message.From;
				string fromEmailAddress = EmailParser.GetEmailAddress(fromAddress.Address).Trim();

				// Send Mail From
				SendCommand("MAIL FROM:<" + fromEmailAddress + ">" + "\r\n");

				// Check response
				ReadResponse(ref response, ref code);
				if (code < 200 || code > 299)
				{
					Done(new ProtocolException(response, code), Smtp.States.Connected);
					return;
				}

				// Send To Recipients
				if (m_Smtp.SendTo != null && m_Smtp.SendTo != "")
					SendRcptTos(m_Smtp.SendTo);
				else
					SendRcptTos(m_Message.To);

				// A non-empty SendTo replaces the message's To list, but CC and BCC recipients are
				// sent in both cases.
				SendRcptTos(m_Message.CC);
				SendRcptTos(m_Message.BCC);

				// Send Data command
				SendCommand("DATA" + "\r\n");

				// Check response
				ReadResponse(ref response, ref code);
				if (code < 300 || code > 399)
				{
					Done(new ProtocolException(response, code), Smtp.States.Connected);
					return;
				}

				// Send Mime Message
				
				Weldatia.Net.Mime.MessageStream m_MessageStream = new Weldatia.Net.Mime.MessageStream(m_Message);
				System.IO.StreamReader sr = new System.IO.StreamReader(m_MessageStream);
				string strLine;
				byte[] cmd = new byte[8192];
				long lPreviousPosition = m_MessageStream.Position;
				// Read each stream line and send to the server.
				while ((strLine = sr.ReadLine()) != null)
				{
					int iOffset = 0;
					// Reserves room for the line, an optional extra leading dot and CRLF. The line
					// ".end" has 4 bytes, gets 7 bytes of room, and 7 bytes are sent: '.', '.',
					// 'e', 'n', 'd', CR, LF. Offsets below use strLine.Length, which equals the
					// ASCII byte count.
					int iLength = System.Text.Encoding.ASCII.GetByteCount(strLine) + 3;

					if (iLength > cmd.Length)
						cmd = new byte[iLength];

					// Each line starting with a "." requires another added at the beginning.
					if (strLine.Length > 0 && strLine.Substring(0, 1) == ".")
						cmd[iOffset++] = System.Convert.ToByte('.');

					System.Text.Encoding.ASCII.GetBytes(strLine, 0, strLine.Length, cmd, iOffset);
					cmd[strLine.Length + iOffset] = (byte)'\r';
					cmd[strLine.Length + iOffset + 1] = (byte)'\n';
				
					m_Smtp.m_Socket.Send(cmd, 0, strLine.Length + iOffset + 2, System.Net.Sockets.SocketFlags.None);

					RestartTimer();

					// The StreamReader pulls the underlying stream in blocks, so Position advances
					// in jumps. Progress is reported only when Position has moved since the last
					// report.
					if (lPreviousPosition < m_MessageStream.Position)
					{
						m_Smtp.FireProgress(m_Message, (int)m_MessageStream.Position, (int)m_MessageStream.Length);
						lPreviousPosition = m_MessageStream.Position;
					}
				}// end while
				// Ends the DATA section with CRLF, a line holding only a dot, and CRLF.
				System.Text.Encoding.ASCII.GetBytes("\r\n.\r\n", 0 , 5, cmd, 0);
				m_Smtp.m_Socket.Send(cmd , 0 , 5 , System.Net.Sockets.SocketFlags.None);
				
				// Check response
				ReadResponse(ref response, ref code);
				if (code < 200 || code > 299)
				{
					Done(new ProtocolException(response, code), Smtp.States.Connected);
					return;
				}
				else
				{
					Done(null, Smtp.States.Connected);
				}
			}
			catch (System.Net.Sockets.SocketException se)
			{
				switch (se.ErrorCode)
				{
					case (int)System.Net.Sockets.SocketError.NetworkDown:
					case (int)System.Net.Sockets.SocketError.NetworkReset:
					case (int)System.Net.Sockets.SocketError.ConnectionAborted:
					case (int)System.Net.Sockets.SocketError.ConnectionReset:
					case (int)System.Net.Sockets.SocketError.NotConnected:
						Done(se, Smtp.States.NotConnected);
						break;
					default:
						Done(se, Smtp.States.Connected);
						break;
				}
			}
			catch (Exception e)
			{
				Done(e, Smtp.States.Connected);
			}
		}

		private void SendRcptTos(string addrlist)
		{
			if (addrlist == null || addrlist == "")
				return;
			// Split to individual addresses
			string[] addresses = addrlist.Split(new char[]{',', ';'});

			string response = null;
			int code = 0;

			// Addresses may be separated by commas or semicolons. Each is trimmed and reduced to
			// its bare address before RCPT TO, and a reply outside 2xx raises FireInvalidRecipient
			// with the entry's text instead of failing the send.
			for (int j = 0; j < addresses.Length; j++)
			{
				Weldatia.Net.Mime.EmailAddress addr = new Weldatia.Net.Mime.EmailAddress();
				addr.Text = addresses[j].Trim();
				string emailAddress = EmailParser.GetEmailAddress(addr.Address).Trim();
				SendCommand("RCPT TO:<" + emailAddress + ">" + "\r\n");
				ReadResponse(ref response, ref code);
				
				RestartTimer();
				if (code >= 200 && code <= 299)
				{
					// SUCCESS
				}
				else
				{
					m_Smtp.FireInvalidRecipient(addr.Text);
				}
			}
		}
	}
}
