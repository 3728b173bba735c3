/*
 * Sends ASCII commands over the socket of whichever Smtp or Pop3 owner it was built with, and
 * reads the replies back as text. Each constructor sets only one owner, so the send path checks
 * which one is non-null. The multi-line reader always uses the SMTP socket and parses a
 * three-digit reply code. The single-line reader always uses the POP3 socket and reports success
 * from a leading plus sign.
 */
namespace Weldatia.Net
{
	using System;
	using System.Collections;
	using System.Net.Sockets;
	using System.Text;

	/// <summary>
	/// CommandResponseProtocol 
	/// Implements the command/response protocol common to SMTP and POP3
	/// </summary>
	internal class CommandResponseProtocol
	{
		/// <summary>
		/// Only one of m_Smtp and m_Pop is set, depending on the constructor, and the other stays
		/// null.
		/// </summary>
		internal Smtp m_Smtp;
		internal Pop3 m_Pop;

		public CommandResponseProtocol( Smtp smtp )
		{
			m_Smtp = smtp;
		}
		public CommandResponseProtocol( Pop3 pop )
		{
			m_Pop = pop;
		}


		/// <summary>
		/// Raises the owner's debug event with the command text before writing it; when neither
		/// owner is set, nothing is sent.
		/// </summary>
		internal virtual void SendCommand( string cmd )
		{
			if( m_Smtp != null )
			{
				m_Smtp.FireDebug( cmd, DebugModes.Normal );
				this.SendCommand( m_Smtp.m_Socket, cmd  );
			}
			else if( m_Pop != null )
			{
				m_Pop.FireDebug( cmd, DebugModes.Normal );
				this.SendCommand( m_Pop.m_Socket, cmd );
			}
		}

		internal virtual void SendCommand( Sockets.Socket socket, string cmd )
		{
			ASCIIEncoding ae = new ASCIIEncoding(); 
			byte[] bSend;
			char[] cSend = cmd.ToCharArray();
			bSend = new byte[cSend.Length];
			// ASCIIEncoding writes one byte per char, replacing non-ASCII characters, so the byte
			// array length equals the char count.
			ae.GetBytes( cSend, 0, cSend.Length, bSend, 0 );
			int bytesSent = socket.Send( bSend, 0, bSend.Length, SocketFlags.None );
			// A zero-byte send counts as failure and is raised as a general Exception.
			if( bytesSent == -1 || bytesSent == 0 )
			{
				throw new Exception( "Value " + bytesSent.ToString() + " returned from Socket.Send" );
			}
		}



		internal virtual Array ReadResponse( ref string response, ref int code )
		{
			return this.ReadResponse( m_Smtp.m_Socket, ref response, ref code );
		}

		/// <summary>
		/// Reads one byte per Receive, so nothing past the first line is taken from the socket. ok
		/// is true only when the line starts with "+", as in "+OK ready". If the peer closes first,
		/// ok is false and an empty string is returned.
		/// </summary>
		internal string ReadResponse( ref bool ok )
		{
			ArrayList responses = new ArrayList();
			byte[] buffer = new Byte[1];
			char[] chars;
			Int32 bytes;
			LineBuffer lb = new LineBuffer();
			ASCIIEncoding ae = new ASCIIEncoding();

			while( ( bytes = m_Pop.m_Socket.Receive( buffer, buffer.Length, SocketFlags.None ) ) > 0 )
			{
				if( bytes == 0 )
					continue;
				chars = ae.GetChars(buffer,0,bytes);
				string tmp = new String(chars);
				lb.Write(tmp);
				string line;
				if( ( line = lb.ReadLine() ) != null )
				{
					m_Pop.FireDebug( line, DebugModes.Normal );
					if( line.Substring(0,1)=="+" )
						ok = true;
					else
						ok = false;
					return line;
				}
			}
			ok = false;
			return "";
		}

		internal virtual Array ReadResponse( Sockets.Socket socket, ref string response, ref int code )
		{
			ArrayList responses = new ArrayList();
			byte[] buffer = new Byte[1000];
			char[] chars;
			Int32 bytes;

			LineBuffer lb = new LineBuffer();
			ASCIIEncoding ae = new ASCIIEncoding();

			bool done = false;
			// Receive returns 0 once the peer has closed the connection, which ends the loop.
			while( !done && ( bytes = socket.Receive( buffer, buffer.Length, SocketFlags.None ) ) != -1 )
			{
				if( bytes == 0 )
					break;
				chars = ae.GetChars(buffer,0,bytes);
				string tmp = new String(chars);
				lb.Write(tmp);
				string line;
				while( ( line = lb.ReadLine() ) != null )
				{
					// An empty line stops scanning the current buffer without finishing the reply,
					// so reading continues with the next Receive.
					if( line.Length == 0 )
					{
						break;
					}
					if( m_Smtp != null )
					{
						m_Smtp.FireDebug( line, DebugModes.Normal );
					}
					responses.Add(line);

					// In "250-SIZE" index 3 is '-', so more lines follow; "250 OK", or a line
					// shorter than four characters, ends the reply.
					if( line.Length < 4 || line[3] != '-' )
					{
						done = true;
						break;
					}
				}
			} // while recv


			// The response and code come from the first line, so "250-host" gives 250. A
			// non-numeric prefix leaves code at the caller's value, and a line under three
			// characters sets -1.
			response = (String) responses[0];
			if( response.Length >= 3 )
			{
				try
				{
					code = Convert.ToInt32( response.Substring(0,3) );
				}
				catch
				{
				}
			}
			else
			{
				code = -1;
			}


			return responses.ToArray();

		}
	}

}
