namespace Weldatia.Net.Sockets {
	using System;
	using System.Text;
	using System.IO;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;

	internal class Util {
		/*
		 * WSAGetLastError
		 * { http://msdn.microsoft.com/library/default.asp?
		 *     url=/library/psdk/winsock/wsclub_9uvw.htm }
		*/

		[DllImport("wsock32.dll", EntryPoint="WSAGetLastError")]
		internal static extern int WSAGetLastError();

		internal Util() {}

		/// <summary>
		/// Returns a new, unconnected IPv4 stream socket on every call, and the caller owns and
		/// closes it.
		/// </summary>
		internal static Socket GetDataSocket(bool Passive) {
			return new Socket(
				AddressFamily.InterNetwork, 
				SocketType.Stream, 
				ProtocolType.IP);
		} /* GetDataSocket */


		internal static String CommandResponse(String cmd, Socket 
			socket) {
			/* Returns just the command response */
			ResponseReader reader = new ResponseReader(socket);
			Array readArray;
			ASCIIEncoding enc = new ASCIIEncoding();
			Byte[] buffer;
			char[] commandArray = cmd.ToCharArray();
			
			/* Prepare the command to send */
			buffer = new Byte[commandArray.Length];
			// ASCII gives one byte per char, so a buffer sized to the char count is filled
			// exactly; chars outside ASCII become '?'.
			enc.GetBytes(commandArray, 0, commandArray.Length, 
				buffer, 0);
			/* Send the command to the server */
			int numBytes = socket.Send(buffer, 0, buffer.Length, 
				SocketFlags.None);

			// A send that moves no bytes is treated as a failure and raised with the last Winsock
			// error code.
			if (numBytes == -1 || numBytes == 0) {
				throw new SocketException(Util.WSAGetLastError());
			} /* if (numBytes == -1 || numBytes == 0) */			

			/* Read the output we, hopefully, get back. */
			readArray = reader.ReadResponse();
			// Only the first element of the response array is returned to the caller.
			return(readArray.GetValue(0).ToString());
		} /* CommandResponse */
	} /* Util */
} /* namespace Weldatia.Net.Sockets */
