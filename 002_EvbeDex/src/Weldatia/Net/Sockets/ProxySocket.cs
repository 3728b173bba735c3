/*
 * Extends the socket wrapper so a synchronous Connect can go through a SOCKS proxy. The underlying
 * socket connects to ProxyEndPoint, runs the SOCKS4 or SOCKS5 handshake for the destination, and
 * afterwards carries the destination's traffic through the inherited Send and Receive. Any refusal
 * or early close during the handshake raises ProtocolException, and with any other ProxyType the
 * call connects directly.
 */
namespace Weldatia.Net.Sockets
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	/// <summary>Commands of a SOCKS4 request</summary>
	internal enum Socks4_Commands : byte
	{
		Connect = 1,
		Bind = 2
	}

	/// <summary>Commands of a SOCKS5 request</summary>
	internal enum Socks5_Commands : byte
	{
		Connect = 1,
		Bind = 2,
		UdpAssociate = 3
	}

	/// <summary>
	/// A socket that can reach its destination through a SOCKS4 or SOCKS5 proxy: with ProxyType
	/// Socks4 or Socks5, Connect connects to ProxyEndPoint and asks it for the connection,
	/// logging on with ProxyLogonName and ProxyLogonPassword where SOCKS5 asks for them.
	/// </summary>
	public class ProxySocket : Socket, IProxy
	{
		private ProxyTypes m_ProxyType = ProxyTypes.None;
		private EndPoint m_ProxyEndPoint;
		private string m_ProxyLogonName = "";
		private string m_ProxyLogonPassword = "";

		public ProxySocket() : base() { }
		public ProxySocket(AddressFamily af, SocketType type, ProtocolType pr) : base(af, type, pr) { }

		public ProxyTypes ProxyType { get { return m_ProxyType; } set { m_ProxyType = value; } }
		public EndPoint ProxyEndPoint { get { return m_ProxyEndPoint; } set { m_ProxyEndPoint = value; } }
		public string ProxyLogonName { get { return m_ProxyLogonName; } set { m_ProxyLogonName = value; } }
		public string ProxyLogonPassword { get { return m_ProxyLogonPassword; } set { m_ProxyLogonPassword = value; } }

		public override void Connect(EndPoint remoteEP)
		{
			// BeginConnect is not overridden, so only this path uses the proxy.
			if (m_ProxyType != ProxyTypes.Socks4 && m_ProxyType != ProxyTypes.Socks5)
			{
				base.Connect(remoteEP);
				return;
			}
			// The proxy is sent the destination's four IPv4 address bytes, never a host name.
			IPEndPoint destination = (IPEndPoint)remoteEP;
			base.Connect(m_ProxyEndPoint);
			FireDebug("Connected to " + m_ProxyType + " proxy " + m_ProxyEndPoint, DebugModes.Verbose);
			if (m_ProxyType == ProxyTypes.Socks4)
				Socks4Connect(destination);
			else
				Socks5Connect(destination);
		}

		private void Socks4Connect(IPEndPoint destination)
		{
			Socks4_Buffer request = new Socks4_Buffer();
			request.Command = Socks4_Commands.Connect;
			request.Port = (short)destination.Port;
			request.Address = BitConverter.ToInt32(destination.Address.GetAddressBytes(), 0);
			request.Userid = m_ProxyLogonName ?? "";
			m_socket.Send(request.Buffer);
			// The 8-byte reply carries its status in byte 1.
			byte[] reply = ReceiveExactly(8);
			// 90: request granted
			if (reply[1] != 90)
				throw new ProtocolException("SOCKS4 proxy refused the connection", reply[1]);
		}

		private void Socks5Connect(IPEndPoint destination)
		{
			bool logon = !string.IsNullOrEmpty(m_ProxyLogonName);
			// The greeting is version 5, the method count, then the methods: 0 for no logon, and 2
			// for user name and password, which is offered only when a logon name is set.
			m_socket.Send(logon ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] method = ReceiveExactly(2);
			// Byte 1 is the chosen method; a 2 that was not offered, or 0xFF, reaches the else
			// branch and throws.
			if (method[1] == 2 && logon)
			{
				Socks5_UserPass userPass = new Socks5_UserPass();
				userPass.Username = m_ProxyLogonName;
				userPass.Password = m_ProxyLogonPassword ?? "";
				m_socket.Send(userPass.Buffer);
				byte[] status = ReceiveExactly(2);
				if (status[1] != 0)
					throw new ProtocolException("SOCKS5 proxy refused the user name and password", status[1]);
			}
			else if (method[1] != 0)
				throw new ProtocolException("SOCKS5 proxy accepts none of the offered logon methods", method[1]);

			Socks5_Buffer request = new Socks5_Buffer();
			request.Command = Socks5_Commands.Connect;
			request.Address = BitConverter.ToInt32(destination.Address.GetAddressBytes(), 0);
			request.Port = (short)destination.Port;
			m_socket.Send(request.Buffer);
			// The 10 bytes fit the version, status, reserved and address-type bytes, a 4-byte IPv4
			// address and a 2-byte port.
			byte[] reply = ReceiveExactly(10);
			if (reply[1] != 0)
				throw new ProtocolException("SOCKS5 proxy refused the connection", reply[1]);
		}

		private byte[] ReceiveExactly(int count)
		{
			byte[] buffer = new byte[count];
			int received = 0;
			while (received < count)
			{
				// Receive may return fewer bytes than asked, so the loop repeats; 0 means the
				// proxy closed the connection.
				int n = m_socket.Receive(buffer, received, count - received, SocketFlags.None);
				if (n <= 0)
					throw new ProtocolException("The proxy closed the connection", 0);
				received += n;
			}
			return buffer;
		}
	}
}
