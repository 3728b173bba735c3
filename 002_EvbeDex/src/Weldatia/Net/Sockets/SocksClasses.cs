using System;
using System.Text;

namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// Structure of the command Socks version 4 connection buffer.
	/// </summary>
	/// <remarks>
	/// 
	/// The layout of the byte buffer is:
	///  
	///     Index  Description
	///         0  VNNN      = Socks protocole version
	///           
	///         1  CD        = Operation: CONNECT (1), BIND (2)
	///         
	///       2-3  DSTPORT   = Destination Port
	///           
	///       4-7  DSTIP     = Destination IP Address
	///      
	///        8-  VNUSERID  = Null String, variable length, Maximum available buffer 255, i.e. 246 chars for user id
	/// 
	///       
	/// </remarks>
	/// 
    internal class Socks4_Buffer
    {
        /// <summary>
        /// Sized so the user id ends by index 254 with room for its terminating zero; the setters
        /// below keep within it.
        /// </summary>
        private byte[] m_Buffer = new byte[256];

		/// <summary>
		/// Constructor: Sets up a default command buffer for which no userid is specified
		/// </summary>
        public Socks4_Buffer()
        {
            // Byte 0 is the version; byte 8 zero means an empty user id, so a fresh buffer
            // serialises to 9 bytes.
            m_Buffer[0] = 4;
            m_Buffer[8] = 0;
        }

		/// <summary>
		/// Gets/Sets the command of the buffer
		/// </summary>
        public Socks4_Commands Command
        {
            get
            {
                return (Socks4_Commands)(m_Buffer[1]);
            }
            set
            {
                m_Buffer[1] = (byte)value;
            }
        }

		/// <summary>
		/// Gets/Sets the port of the command buffer
		/// </summary>
        public short Port
        {
            get
            {
                // Port is big-endian: byte 2 high, byte 3 low. Port 1080 is stored as 0x04, 0x38.
                int port = (((short)m_Buffer[2]) << 8) + m_Buffer[3];				
				// Ports above 32767 come back negative through the short cast, e.g. 0xFFFF reads
				// as -1.
				return (short)port;
            }
            set
            {
				m_Buffer[3] = (byte)(value & 0xFF);
				m_Buffer[2] = (byte)((value >> 8) & 0xFF);				
            }
        }

		/// <summary>
		/// Gets/Sets the address of the command buffer
		/// </summary>
		public int Address
        {
            get
            {
                // Address bytes are placed low byte first at index 4, so an int holding an address
                // in network order is copied as is.
                return (m_Buffer[7] << 24) + (m_Buffer[6] << 16) + (m_Buffer[5] << 8) + m_Buffer[4];
            }
            set
            {
                m_Buffer[7] = (byte)(value >> 24 & 0xFF);
                m_Buffer[6] = (byte)(value >> 16 & 0xFF);
                m_Buffer[5] = (byte)(value >> 8 & 0xFF);
                m_Buffer[4] = (byte)(value & 0xFF);
            }
        }

		/// <summary>
		/// Gets/Sets the userid of the command buffer. Maximum length of userid is 246 characters.
		/// </summary>
        public string Userid
        {
            get
            {
				StringBuilder sb = new StringBuilder();
				// Reading stops at the first zero or at index 254, whichever comes first.
				for (int i=8;i<255;i++)
				{
					if (m_Buffer[i]==0)
						break;
					sb.Append((char)(m_Buffer[i]));
				}
				return sb.ToString();
            }
            set
            {
                int i;
				// At most 246 characters are copied, so the terminator lands at index 254 or
				// below. Each char is truncated to its low byte.
				for (i=0;i<246 && i < value.Length;i++)
	                m_Buffer[8+i] = (byte)value[i];
				m_Buffer[8+i] = 0;
            }
        }

		/// <summary>
		/// Gets/Sets the byte[] buffer
		/// </summary>
        public byte[] Buffer
        {
            get
            {
				// Find the end of buffer
                int size = 8;
                // Size counts up to and including the first zero after index 8; with no zero it
                // stops at 255.
                while (size < 255)
                    if (m_Buffer[size++] == 0)
                        break;

				byte[] buffer = new byte[size];
				int i = 0;
				while (i<size)
					buffer[i] = m_Buffer[i++];
				return buffer;
            }
            set
            {
				// Setup an initialised buffer
                int i = 0;
				// At most 254 bytes are copied so the zero written after them still fits; a longer
				// input is cut short.
				while (i < value.Length && i < 254)
                    m_Buffer[i] = value[i++];
				m_Buffer[i] = 0;
            }
        }

    }

	/// <summary>
	/// Structure of the command Socks version 5 connection buffer.
	/// </summary>
	/// <remarks>
	/// The layout of the byte buffer is:
	///  
	///     Index  Description
	///         0  VNNN      = Socks protocole version
	///           
	///         1  CD        = Operation: CONNECT (1), BIND (2)
	///         2     00     = Reserved, must be zero
	///         3     ATYPE  = Address Type: IPv4=01, DOMAINNAME=03, IPv6=04
	///         
	///       4-7  DST.ADDR = Command target address IP
	///       8-9  DST.PORT = Command target port
	///       
	/// </remarks>
	/// 
    internal class Socks5_Buffer
    {
		/// <summary>
		/// Fixed 10 bytes: only the IPv4 layout, as set by address type 1 in the constructor.
		/// </summary>
		private byte[] m_Buffer = new byte[10];

		/// <summary>
		/// Constructor: Sets up a byte buffer buffer with the correct leadin bytes.
		/// </summary>
        public Socks5_Buffer()
        {
            // Version 5, reserved byte zero, address type 1 (IPv4).
            m_Buffer[0] = 5;
            m_Buffer[2] = 0;
			m_Buffer[3] = 1;
        }

		/// <summary>
		/// Gets/Sets the command of the command buffer.
		/// </summary>
		public Socks5_Commands Command
        {
            get
            {
                return (Socks5_Commands)(m_Buffer[1]);
            }
            set
            {
                m_Buffer[1] = (byte)value;
            }
        }

		/// <summary>
		/// Gets/Sets the destination address of the command buffer.
		/// </summary>
		public int Address
        {
            get
            {
                // Same low-byte-first placement as the Socks 4 buffer.
                return (m_Buffer[7] << 24) + (m_Buffer[6] << 16) + (m_Buffer[5] << 8) + m_Buffer[4];
            }
            set
            {
                m_Buffer[7] = (byte)(value >> 24 & 0xFF);
                m_Buffer[6] = (byte)(value >> 16 & 0xFF);
                m_Buffer[5] = (byte)(value >> 8 & 0xFF);
                m_Buffer[4] = (byte)(value & 0xFF);
            }
        }

		/// <summary>
		/// Gets/Sets the port of the buffer
		/// </summary>
        public short Port
        {
            get
            {
                // Big-endian like Socks 4; values above 32767 read back negative.
                int port = (((short)m_Buffer[8]) << 8) + m_Buffer[9];				
                return (short)port;
            }
            set
            {
				m_Buffer[9] = (byte)(value & 0xFF);
				m_Buffer[8] = (byte)((value >> 8) & 0xFF);				
            }
        }

		/// <summary>
		/// Gets/Sets the command buffer
		/// </summary>
		public byte[] Buffer
		{
			get
			{
				int i;
				byte[] buffer = new byte[m_Buffer.Length];
				for (i=0;i<10;i++)
					buffer[i] = m_Buffer[i];
				return buffer;
			}
			set
			{
				// Value must hold at least 10 bytes or this throws IndexOutOfRangeException.
				for (int i=0;i<10;i++)
					m_Buffer[i] = value[i];
			}
		}

    }

	/// <summary>
	/// Structure of the command Socks version 5 user/password boject.
	/// </summary>
	/// <remarks>
	/// The layout of the byte buffer is:
	///  
	///     Index  Description
	///         0     01       = Socks protocole version
	///           
	///         1  Len        = Length of Username
	///         x  Username   = User name 
	///         x  Len        = Length of password
	///         x  Password   = Password
	///       
	/// </remarks>
	/// 
	internal class Socks5_UserPass
	{
		/// <summary>
		/// Byte 1 is the username length and byte 2+length is the password length; both getters and
		/// Buffer depend on this layout.
		/// </summary>
		private byte[] m_Buffer = new byte[256];

		/// <summary>
		/// Constructor: Sets up a byte buffer buffer with the correct leadin bytes.
		/// </summary>
		public Socks5_UserPass()
        {
            // Version 1 of the login exchange; zero lengths at bytes 1 and 2 give an empty
            // username and password.
            m_Buffer[0] = 1;
            m_Buffer[1] = 0;
            m_Buffer[2] = 0;
        }

		/// <summary>
		/// Gets/Sets the username
		/// </summary>
        public string Username
        {
            get
            {
				StringBuilder s = new StringBuilder();

				int userlen = m_Buffer[1];
				int index = 2;
				while (userlen-- > 0)
					s.Append((char)m_Buffer[index++]);
				return s.ToString();
            }
            set
            {
				// The password sits right after the username, so a new username length shifts it;
				// it is read first and written back after.
				string password = Password;
				int i = 0;
				m_Buffer[1] = (byte)value.Length;
				while (i < value.Length)
					m_Buffer[i + 2] = (byte)value[i++];
				Password = password;
            }
        }

		/// <summary>
		/// Gets/Sets the password
		/// </summary>
		public string Password
		{
			get
			{
				StringBuilder s = new StringBuilder();

				// Skips the version byte, the length byte and the username to reach the password
				// length. For username "ab": index 4.
				int passwdLen = m_Buffer[1] + 2;
				int index = m_Buffer[passwdLen++];
				while (index-- > 0)
					s.Append((char)m_Buffer[passwdLen++]);
				return s.ToString();
			}
			set
			{
				byte userLen = m_Buffer[1];
				byte i = (byte)value.Length;
				// j is a byte, so positions past 255 wrap; the username length plus the password
				// length must stay within the 256-byte buffer.
				byte j = (byte)(userLen + 2 + 1);
				byte k = 0;

				m_Buffer[j - 1] = i;	// Store User Pass Length

				while (i-- > 0)
					m_Buffer[j++] = (byte)value[k++];
			}
		}

		/// <summary>
		/// Gets the byte[] buffer
		/// </summary>
		public byte[] Buffer
		{
			get
			{
				// Total length is 2 + username length + 1 + password length, e.g. "ab"/"xyz" gives
				// 8 bytes.
				int size = m_Buffer[1] + 2;
				size += m_Buffer[size] + 1;
				byte[] buffer = new byte[size];
				for (int i=0;i<size;i++)
					buffer[i] = m_Buffer[i];
				return buffer;
			}
		}

	}
}
