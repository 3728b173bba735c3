namespace EvbeDex.Common.POP3Client
{
	/// <summary>
	/// Reports a failed connection, login or download with its reason and the account it concerns.
	/// </summary>
	public delegate void FailureDelegate(string reason, POP3ClientAccountSettings settings);

	public delegate void MessageReceivedDelegate(object sender, MessageReceivedEventArgs e);

	public delegate void SessionCompletedEvent(POP3Client client);

	/// <summary>
	/// A message stored in the store folder
	/// </summary>
	public class MessageReceivedEventArgs
	{
		public string Filename;
		public uint Index;
		public object userdata;
	}

	public enum PopSessionCompletionStatus
	{
		Unknown,
		Exception
	}

	public enum PopCommandType
	{
		None,
		User,
		Pass,
		Stat,
		Uidl,
		Retr,
		Dele,
		Quit
	}
}
