using System;
using System.Net.Sockets;
using System.Threading;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// Sets the transfer type (ASCII or binary) on the FTP server.
	/// </summary>

	internal class SetTypeMethod : TimedMethod 
	{
		private Ftp m_Ftp;
		private Ftp.TransferTypes m_Type;

		/// <summary>
		/// Creates a SetTypeMethod using the default AsyncResult.
		/// </summary>
		/// <param name="ftp">The FTP client</param>
		/// <param name="type">The transfer type to set</param>
		/// <param name="timeout">The TYPE command timeout in seconds</param>
		/// <remarks>The default AsyncResult waits for the method to complete and releases ALL resources.</remarks>

		public SetTypeMethod (Ftp ftp, Ftp.TransferTypes type, int timeout) : base (ftp, timeout) 
		{
			m_Ftp = ftp;
			m_Type = type;
		} /* SetTypeMethod */

		/// <summary>
		/// Creates a SetTypeMethod using a specific AsyncResult.
		/// </summary>
		/// <param name="ftp">The FTP client</param>
		/// <param name="type">The transfer type to set</param>
		/// <param name="timeout">The TYPE command timeout in seconds</param>
		/// <param name="ar">AyncResult indicating what the method should do when it is complete and what resources to release.</param>

		public SetTypeMethod (Ftp ftp, 
			Ftp.TransferTypes type, 
			int timeout, 
			AsyncResult ar) : base (ftp, timeout, ar) 
		{
			m_Ftp = ftp;
			m_Type = type;
		} /* SetTypeMethod */

		/// <summary>
		/// Starts the sequence of commands to set the transfer type.
		/// </summary>
		/// <remarks><code>For internal use only.</code></remarks>

		internal override void Start () 
		{ 
			// Runs on a background thread, so a pending TYPE command does not keep the process
			// alive.
			m_Thread = new Thread(new ThreadStart(Run));
			m_Thread.IsBackground = true;
			m_Thread.Start();
			base.Start();
		} /* Start */

		/// <summary>
		/// The started Thread that sends the commands to the server.
		/// </summary>
		/// <remarks><code>For internal use only.</code></remarks>

		public void Run () {
			String cmd;

			// Every path below ends in exactly one Done call, which gives the error, if any, and
			// the state to move to.
			m_Ftp.FireStateChanged(Ftp.States.SettingType);

			try
			{
				int rc = 0;
				String msg = null;
	
				// ASCII sends TYPE A; every other transfer type sends TYPE I.
				if (m_Type == Ftp.TransferTypes.ASCII) {
					cmd = "TYPE A\r\n";
				}
				else {
					cmd = "TYPE I\r\n";
				}

				SendCommand(cmd);
				ReadResponse(ref msg, ref rc);
				// Only a 2xx reply counts as success. Either way the client stays Connected.
				if ((rc < 200) || (rc > 299)) {
					Done(new ProtocolException(msg, rc), Ftp.States.Connected);
				}
				else
					Done(null, Ftp.States.Connected);
			}
			catch (SocketException e)
			{
				switch (e.ErrorCode) 
				{
					// These socket error codes move the client to NotConnected. Any other socket
					// error leaves it Connected.
					case (int)SocketError.NetworkDown:
					case (int)SocketError.NetworkReset:
					case (int)SocketError.ConnectionAborted:
					case (int)SocketError.ConnectionReset:
					case (int)SocketError.NotConnected:
						Done(e, Ftp.States.NotConnected);
						break;
					default:
						Done(e, Ftp.States.Connected);
						break;
				} /* switch (e.ErrorCode) */
			} /* catch (SocketException e) */
			catch (Exception e) 
			{
				Done(e, Ftp.States.Connected);
			} /* catch (Exception e) */
		} /* Run */
	} /* SetTypeMethod */
} /* namespace EvbeDex.Common.FTP */
