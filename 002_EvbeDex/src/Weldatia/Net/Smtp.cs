namespace Weldatia.Net
{
	using System;
	using Weldatia.Net.Mime;

	/// <summary>
	/// SMTP client: connect (the greeting, then EHLO or HELO), send messages and quit.
	/// </summary>
	public class Smtp
	{
		public enum States
		{
			NotConnected,
			Connected,
			SendingMessage
		}

		public delegate void StateChangedHandler(Smtp smtp, States state);
		public delegate void ProgressHandler(Smtp smtp, Message message, int position, int length);
		public delegate void InvalidRecipientHandler(Smtp smtp, string recipient);

		public event StateChangedHandler StateChanged;
		public event DebugEventHandler Debug;
		public event ProgressHandler Progress;
		public event InvalidRecipientHandler InvalidRecipient;

		public int Timeout = 30;
		/// <summary>When set, the recipients to send to in place of the message's To</summary>
		public string SendTo;
		internal Weldatia.Net.Sockets.Socket m_Socket;
		private States m_State = States.NotConnected;

		public States State
		{
			get { return m_State; }
		}

		internal void FireStateChanged(States state)
		{
			m_State = state;
			if (StateChanged != null)
				StateChanged(this, state);
		}

		internal void FireDebug(string text, DebugModes mode)
		{
			if (Debug != null)
				Debug(this, text, mode);
		}

		internal void FireProgress(Message message, int position, int length)
		{
			if (Progress != null)
				Progress(this, message, position, length);
		}

		internal void FireInvalidRecipient(string recipient)
		{
			if (InvalidRecipient != null)
				InvalidRecipient(this, recipient);
		}

		/// <summary>
		/// Connects, reads the 220 greeting and introduces this host with EHLO, or HELO when the
		/// server refuses EHLO
		/// </summary>
		public void Connect(string host, int port)
		{
			m_Socket = new Weldatia.Net.Sockets.Socket();
			m_Socket.Connect(host, port);
			FireStateChanged(States.Connected);
			Command(null, 220);
			string name = System.Net.Dns.GetHostName();
			if (Command("EHLO " + name + "\r\n", 0) != 250)
				Command("HELO " + name + "\r\n", 250);
		}

		public void SendMessage(Message message)
		{
			SendMessageMethod method = new SendMessageMethod(this, message, Timeout);
			method.Start();
			if (method.Exception != null)
				throw method.Exception;
		}

		public void Quit()
		{
			try
			{
				Command("QUIT\r\n", 221);
			}
			finally
			{
				m_Socket.Close();
				FireStateChanged(States.NotConnected);
			}
		}

		/// <summary>
		/// Sends the command (none for the greeting) and returns the reply code, which must be
		/// the expected one unless that is 0
		/// </summary>
		private int Command(string command, int expected)
		{
			CommandResponseProtocol protocol = new CommandResponseProtocol(this);
			if (command != null)
				protocol.SendCommand(command);
			string reply = "";
			int code = 0;
			protocol.ReadResponse(ref reply, ref code);
			if (expected != 0 && code != expected)
				throw new ProtocolException(reply, code);
			return code;
		}
	}
}
