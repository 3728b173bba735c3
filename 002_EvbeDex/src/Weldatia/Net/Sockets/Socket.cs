/*
 * Wraps a System.Net.Sockets.Socket and forwards each operation to it through virtual members, so
 * a subclass can change connecting, sending or receiving while callers keep one type. The
 * convenience Send and Receive overloads all route into the four-argument virtual forms, and
 * Connect(host, port) goes through the virtual Connect, so overriding those few members covers
 * every call. m_socket is replaceable: Accept closes a new wrapper's own socket and installs the
 * accepted one in its place.
 */
namespace Weldatia.Net.Sockets
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// A System.Net.Sockets.Socket behind a virtual surface that ProxySocket and SecureSocket
	/// override.
	/// </summary>
	public class Socket
	{
		/// <summary>
		/// Protected internal so that subclasses and this assembly can use or swap the underlying
		/// socket, as Accept does.
		/// </summary>
		protected internal System.Net.Sockets.Socket m_socket;

		public event DebugEventHandler Debug;

		/// <summary>
		/// Defaults to an IPv4 TCP stream socket.
		/// </summary>
		public Socket() : this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { }

		public Socket(AddressFamily af, SocketType type, ProtocolType pr)
		{
			m_socket = new System.Net.Sockets.Socket(af, type, pr);
		}

		protected internal void FireDebug(string text, DebugModes mode)
		{
			// Raised only when a handler is attached; with none, the text is dropped.
			if (Debug != null)
				Debug(this, text, mode);
		}

		public virtual void Connect(EndPoint remoteEP) { m_socket.Connect(remoteEP); }

		/// <summary>Connects to a host given by IPv4 address or by name</summary>
		public void Connect(string host, int port)
		{
			// A host that VerifyIP accepts is used as is, and any other goes through
			// DnsLookup.ResolveHostName; either way the result must parse as an IP address.
			string address = EvbeDex.Common.Parser.VerifyIP(host) ? host : EvbeDex.Common.DnsLookup.ResolveHostName(host);
			Connect(new IPEndPoint(IPAddress.Parse(address), port));
		}
		public virtual IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state) { return m_socket.BeginConnect(remoteEP, callback, state); }
		public virtual void EndConnect(IAsyncResult ar) { m_socket.EndConnect(ar); }

		public virtual int Send(byte[] buffer) { return Send(buffer, 0, buffer.Length, SocketFlags.None); }
		public virtual int Send(byte[] buffer, SocketFlags socketFlags) { return Send(buffer, 0, buffer.Length, socketFlags); }
		public virtual int Send(byte[] buffer, int size, SocketFlags socketFlags) { return Send(buffer, 0, size, socketFlags); }
		public virtual int Send(byte[] buffer, int offset, int size, SocketFlags flags) { return m_socket.Send(buffer, offset, size, flags); }
		public virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state) { return m_socket.BeginSend(buffer, offset, size, flags, callback, state); }
		public virtual int EndSend(IAsyncResult ar) { return m_socket.EndSend(ar); }
		public virtual int SendTo(byte[] buffer, int offset, int size, SocketFlags flags, EndPoint remoteEP) { return m_socket.SendTo(buffer, offset, size, flags, remoteEP); }

		public virtual int Receive(byte[] buffer) { return Receive(buffer, 0, buffer.Length, SocketFlags.None); }
		public virtual int Receive(byte[] buffer, SocketFlags socketFlags) { return Receive(buffer, 0, buffer.Length, socketFlags); }
		public virtual int Receive(byte[] buffer, int size, SocketFlags socketFlags) { return Receive(buffer, 0, size, socketFlags); }
		public virtual int Receive(byte[] buffer, int offset, int size, SocketFlags flags) { return m_socket.Receive(buffer, offset, size, flags); }
		public virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state) { return m_socket.BeginReceive(buffer, offset, size, flags, callback, state); }
		public virtual int EndReceive(IAsyncResult ar) { return m_socket.EndReceive(ar); }
		public virtual int ReceiveFrom(byte[] buffer, int offset, int size, SocketFlags flags, ref EndPoint remoteEP) { return m_socket.ReceiveFrom(buffer, offset, size, flags, ref remoteEP); }

		public virtual EndPoint LocalEndPoint { get { return m_socket.LocalEndPoint; } }
		public virtual int Available { get { return m_socket.Available; } }
		/// <summary>
		/// Reports the state as of the last operation on the socket, not a live check of the peer.
		/// </summary>
		public bool IsConnected { get { return m_socket.Connected; } }

		public virtual void Bind(EndPoint localEP) { m_socket.Bind(localEP); }
		public virtual void Listen(int backlog) { m_socket.Listen(backlog); }
		public virtual IAsyncResult BeginAccept(AsyncCallback callback, object state) { return m_socket.BeginAccept(callback, state); }

		/// <summary>The next connection of a listening socket</summary>
		public Socket Accept()
		{
			// The result is always a plain Socket; to receive the connection in a subclass
			// instance, use the internal Accept that takes one.
			Socket s = new Socket();
			Accept(s);
			return s;
		}

		public Socket EndAccept(IAsyncResult ar)
		{
			Socket s = new Socket();
			EndAccept(ar, s);
			return s;
		}

		/// <summary>Takes the next connection of a listening socket into newSocket</summary>
		internal void Accept(Socket newSocket)
		{
			// The target wrapper's constructor created a socket of its own, which is closed before
			// the accepted one replaces it.
			newSocket.m_socket.Close();
			newSocket.m_socket = m_socket.Accept();
		}

		internal void EndAccept(IAsyncResult ar, Socket newSocket)
		{
			newSocket.m_socket.Close();
			newSocket.m_socket = m_socket.EndAccept(ar);
		}

		public virtual void Shutdown(SocketShutdown how) { m_socket.Shutdown(how); }
		public virtual void Close() { m_socket.Close(); }
	}
}
