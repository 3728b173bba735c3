namespace Weldatia.Net
{
	using System;

	/// <summary>A server's refusal: its reply text and reply code</summary>
	public class ProtocolException : Exception
	{
		private readonly int m_Code;

		public ProtocolException(string message, int code) : base(message)
		{
			m_Code = code;
		}

		public int Code { get { return m_Code; } }
	}

	/// <summary>Debug text from a socket or a client, with its level</summary>
	public delegate void DebugEventHandler(object sender, string text, DebugModes mode);
}
