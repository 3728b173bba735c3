namespace EvbeDex.Common.POP3Client
{
	/// <summary>
	/// Only server, port, userName and password are set by the constructor. uidlPath stays empty,
	/// UseSSL and useAPOP stay false, and mail is deleted at end of session unless deleteOption is
	/// changed.
	/// </summary>
	public class POP3ClientAccountSettings
	{
		public string server = "";	// POP3 server name or IP address
		public int port = 110;	// POP3 server port
		public string userName = "";	// POP3 user name
		public string password = "";	// POP3 user password

		public string uidlPath = "";
		public enum DeleteOptions
		{
			LeaveMailOnServer,
			DeleteMailAsItDownloads,
			DeleteMailAtEndOfSession
		};	// Determines where and when mail should be deleted from the POP3 server
		public DeleteOptions deleteOption = DeleteOptions.DeleteMailAtEndOfSession;
		public bool UseSSL;
		public bool useAPOP;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="server">POP3 server name/IP address</param>
		/// <param name="port">POP3 server port</param>
		/// <param name="userName">Username Pop3 login</param>
		/// <param name="password">Password POP3 login</param>
		public POP3ClientAccountSettings(string server, int port, string userName, string password)
		{
			this.server = server;
			this.port = port;
			this.userName = userName;
			this.password = password;
		}
	}
}
