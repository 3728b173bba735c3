/*
 * Integration tests for the proxy-capable socket and the TLS socket, each run against real local
 * servers that a class fixture holds. SocksServers runs an echo listener on an OS-chosen port and
 * two SOCKS proxies on free ports. SocksTests connects to the echo listener through each proxy and
 * checks that the bytes come back unchanged. TlsServer runs a line-reversing TLS server that
 * demands a client certificate, plus a plain-text front that relays to it after a STARTTLS line.
 * SecureSocketTests covers handshakes, large and split transfers, partial reads, accepting plain
 * connections, StartTLS and certificate store errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Weldatia.Net;
using Weldatia.Net.Sockets;
using Xunit;

namespace EvbeDex.Tests.Common
{
    /// <summary>
    /// An echo listener on 127.0.0.1, dante-server as a SOCKS4 and SOCKS5 proxy without logon,
    /// and microsocks as a SOCKS5 proxy with user "user" and password "secret".
    /// </summary>
    public class SocksServers : IDisposable
    {
        private readonly ServerProcess dante = new ServerProcess();
        private readonly ServerProcess microsocks = new ServerProcess();
        /// <summary>
        /// Port 0 lets the OS pick a free port. Echo reads it back, which is only valid after Start
        /// has bound the listener.
        /// </summary>
        private readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
        public readonly int DantePort = ServerProcess.FreePort();
        public readonly int MicrosocksPort = ServerProcess.FreePort();
        public IPEndPoint Echo { get { return (IPEndPoint)echo.LocalEndpoint; } }

        public SocksServers()
        {
            echo.Start();
            // The accept loop runs on a background thread so it never keeps the test run alive.
            // Stop in Dispose makes the blocked AcceptTcpClient throw SocketException, and that
            // ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = echo.AcceptTcpClient();
                        // Each connection gets its own thread, so a proxied connection left open
                        // does not hold up the next accept.
                        new Thread(() =>
                        {
                            using (client)
                            {
                                NetworkStream stream = client.GetStream();
                                byte[] buffer = new byte[4096];
                                int n;
                                // Echoes every chunk until the peer closes its side and Read
                                // returns 0.
                                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                                    stream.Write(buffer, 0, n);
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            // clientmethod and socksmethod none mean no logon is asked for. Both pass rules admit
            // only loopback clients but allow any destination.
            dante.Write("danted.conf", string.Join("\n", "logoutput: " + dante.Folder + "/danted.log", "internal: 127.0.0.1 port = " + DantePort,
                "external: 127.0.0.1", "clientmethod: none", "socksmethod: none", "user.privileged: root", "user.unprivileged: nobody",
                "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }", "socks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }", ""));
            dante.Start("/usr/sbin/danted", "-f " + dante.Folder + "/danted.conf", DantePort);
            // -u and -P set the only user and password this proxy accepts.
            microsocks.Start("/usr/bin/microsocks", "-i 127.0.0.1 -p " + MicrosocksPort + " -u user -P secret", MicrosocksPort);
        }

        public void Dispose()
        {
            // Stopping the listener ends its accept loop. The per-connection echo threads are
            // background threads and do not block shutdown.
            echo.Stop();
            dante.Dispose();
            microsocks.Dispose();
        }
    }

    public class SocksTests : IClassFixture<SocksServers>
    {
        private readonly SocksServers servers;

        public SocksTests(SocksServers servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// Sends the text and reads back exactly as many bytes, looping because one Receive may
        /// return fewer than asked. This works only against an echo, where the reply length equals
        /// the sent length, and only for ASCII text, where one character is one byte.
        /// </summary>
        private static string Exchange(Weldatia.Net.Sockets.Socket socket, string text)
        {
            socket.Send(Encoding.ASCII.GetBytes(text));
            byte[] buffer = new byte[text.Length];
            int received = 0;
            while (received < buffer.Length)
                received += socket.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
            return Encoding.ASCII.GetString(buffer);
        }

        private ProxySocket Through(ProxyTypes type, int port, string user, string password)
        {
            // The tests pass empty strings as logon name and password for proxies that ask no
            // logon.
            return new ProxySocket { ProxyType = type, ProxyEndPoint = new IPEndPoint(IPAddress.Loopback, port), ProxyLogonName = user, ProxyLogonPassword = password };
        }

        [Fact]
        public void ConnectsThroughSocks4AndSocks5()
        {
            // The same proxy instance serves both protocol versions, so each pass changes only
            // ProxyType.
            foreach (ProxyTypes type in new[] { ProxyTypes.Socks4, ProxyTypes.Socks5 })
            {
                ProxySocket socket = Through(type, servers.DantePort, "", "");
                socket.Connect(servers.Echo);
                Assert.Equal("hello " + type, Exchange(socket, "hello " + type));
                Assert.NotEqual(servers.DantePort, ((IPEndPoint)socket.LocalEndPoint).Port);
                socket.Close();
            }
            // A ProxySocket with no proxy settings connects straight to the target, which checks
            // the non-proxy path through the same class.
            ProxySocket direct = new ProxySocket();
            direct.Connect(servers.Echo);
            Assert.Equal("direct", Exchange(direct, "direct"));
            direct.Close();
        }

        [Fact]
        public void Socks5LogsOnWithUserAndPassword()
        {
            ProxySocket socket = Through(ProxyTypes.Socks5, servers.MicrosocksPort, "user", "secret");
            socket.Connect(servers.Echo);
            Assert.True(socket.IsConnected);
            Assert.Equal("with logon", Exchange(socket, "with logon"));
            socket.Close();

            ProxySocket wrong = Through(ProxyTypes.Socks5, servers.MicrosocksPort, "user", "wrong");
            // Against the proxy that requires a logon, both a wrong password and an empty logon
            // have to fail with ProtocolException.
            Assert.Throws<ProtocolException>(() => wrong.Connect(servers.Echo));
            ProxySocket anonymous = Through(ProxyTypes.Socks5, servers.MicrosocksPort, "", "");
            Assert.Throws<ProtocolException>(() => anonymous.Connect(servers.Echo));
        }
    }

    /// <summary>
    /// openssl s_server (reversing each line it receives) that asks for a client certificate,
    /// a plain-text front that answers one line and then relays to it (for StartTLS), and the
    /// certificate store folder that holds the client's certificate.
    /// </summary>
    public class TlsServer : IDisposable
    {
        public readonly ServerProcess Server = new ServerProcess();
        public readonly int Port = ServerProcess.FreePort();
        private readonly TcpListener front = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Read only after front.Start in the constructor, which binds the OS-chosen port.
        /// </summary>
        public int FrontPort { get { return ((IPEndPoint)front.LocalEndpoint).Port; } }

        public TlsServer()
        {
            string d = Server.Folder;
            // Server key and certificate for the TLS side, with unencrypted keys so openssl loads
            // them without prompting.
            ServerProcess.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -keyout " + d + "/server.key -out " + d + "/server.crt -days 3");
            // The store folder holds one subfolder per store name, and MY is the name the client
            // sockets pass as CertificateStoreName.
            Directory.CreateDirectory(d + "/store/MY");
            ServerProcess.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=evbedex-client -keyout " + d + "/store/MY/client.key -out " + d + "/store/MY/client.crt -days 3");
            // Set in the fixture's constructor, so it is in place before any test in the class
            // runs.
            Environment.SetEnvironmentVariable("EVBEDEX_CERT_STORE", d + "/store");
            // stdbuf -oL line-buffers openssl's output, so lines such as the peer certificate show
            // up in Output while the server runs. -Verify 1 demands a client certificate and
            // checks it against the client's own self-signed certificate as CA. -rev sends back
            // each received line reversed.
            Server.Start("/usr/bin/stdbuf", "-oL openssl s_server -accept 127.0.0.1:" + Port + " -cert " + d + "/server.crt -key " + d + "/server.key -Verify 1 -CAfile "
                + d + "/store/MY/client.crt -rev", Port);
            front.Start();
            new Thread(Relay) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves one front connection at a time. It reads the first line, and only if that line is
        /// exactly STARTTLS does it answer 220 ready and wire the socket to a new connection to the
        /// TLS server in both directions. Otherwise the loop moves on to the next client.
        /// </summary>
        private void Relay()
        {
            try
            {
                while (true)
                {
                    TcpClient client = front.AcceptTcpClient();
                    NetworkStream plain = client.GetStream();
                    // The reader may buffer bytes past the first line, but the client sends
                    // nothing more until it has the 220 reply, so no handshake bytes get stuck in
                    // the reader.
                    StreamReader reader = new StreamReader(plain, Encoding.ASCII);
                    if (reader.ReadLine() != "STARTTLS")
                        continue;
                    byte[] ready = Encoding.ASCII.GetBytes("220 ready\r\n");
                    plain.Write(ready, 0, ready.Length);
                    TcpClient tls = new TcpClient("127.0.0.1", Port);
                    // Bytes from the client go to the server in pieces of up to 8192, with no
                    // pause between them.
                    Pipe(plain, tls.GetStream(), 8192);
                    // The server's side trickles in small pieces, so its handshake records come split.
                    Pipe(tls.GetStream(), plain, 100);
                }
            }
            catch (SocketException) { }
        }

        /// <summary>
        /// Copies from one stream to the other on a background thread until end of stream or a
        /// failure. piece sets the buffer size and also the pacing: below 8192, every write is
        /// followed by a 5 ms pause. So a 1200-byte handshake flight in the 100-byte direction
        /// reaches the client as at least 12 writes spread over about 60 ms.
        /// </summary>
        private static void Pipe(Stream from, Stream to, int piece)
        {
            new Thread(() =>
            {
                byte[] buffer = new byte[piece];
                int n;
                // IOException or ObjectDisposedException from either side means a connection has
                // closed, and the copy ends quietly.
                try
                {
                    while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, n);
                        Thread.Sleep(piece < 8192 ? 5 : 0);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Stopping front makes Relay's blocked accept throw SocketException, which ends its
            // loop.
            front.Stop();
            Server.Dispose();
        }
    }

    public class SecureSocketTests : IClassFixture<TlsServer>
    {
        private readonly TlsServer server;

        public SecureSocketTests(TlsServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Client sockets take their certificate by name from the store MY.
        /// </summary>
        private static SecureSocket Secure(string certificateName)
        {
            return new SecureSocket { SecureProtocol = SecureSocket.SecureProtocols.TLS1_CLIENT, CertificateStoreName = "MY", CertificateName = certificateName };
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the newline is consumed, and later reads still
        /// see the following data. If the stream ends first, it returns whatever arrived. Each byte
        /// is cast straight to a char, which is correct only for ASCII.
        /// </summary>
        private static string ReadLine(Weldatia.Net.Sockets.Socket socket)
        {
            StringBuilder line = new StringBuilder();
            byte[] one = new byte[1];
            while (!line.ToString().EndsWith("\n") && socket.Receive(one, 0, 1, SocketFlags.None) > 0)
                line.Append((char)one[0]);
            return line.ToString();
        }

        [Fact]
        public void ConnectsWithTheClientCertificateAndExchangesData()
        {
            SecureSocket socket = Secure("evbedex-client");
            socket.Connect(new IPEndPoint(IPAddress.Loopback, server.Port));
            Assert.True(socket.SecureConnection);
            socket.Send(Encoding.ASCII.GetBytes("secure line\n"));
            Assert.Equal("enil eruces\n", ReadLine(socket));
            // A 12,002-byte line comes back reversed, so y leads. ReadLine has to gather it across
            // many Receive calls.
            string big = new string('x', 12000) + "y\n";
            socket.Send(Encoding.ASCII.GetBytes(big));
            Assert.Equal("y" + new string('x', 12000) + "\n", ReadLine(socket));
            // More than one TLS record holds goes out in several.
            socket.Send(Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("abcdefghi\n", 2000))));
            StringBuilder reversed = new StringBuilder();
            byte[] chunk = new byte[4096];
            // Loops until all 20,000 reversed bytes (2000 lines of 10) have arrived, because each
            // Receive may return any part of them.
            while (reversed.Length < 20000)
                reversed.Append(Encoding.ASCII.GetString(chunk, 0, socket.Receive(chunk)));
            Assert.Equal(string.Concat(Enumerable.Repeat("ihgfedcba\n", 2000)), reversed.ToString());
            // A read of exactly what arrived leaves nothing over, and the next read waits for more;
            // the size counts from the offset.
            socket.Send(Encoding.ASCII.GetBytes("exact\n"));
            byte[] wide = new byte[14];
            // Asks for 6 bytes at offset 8 of a 14-byte buffer, so 8 + 6 fills it exactly.
            Assert.Equal(6, socket.Receive(wide, 8, 6, SocketFlags.None));
            Assert.Equal("tcaxe\n", Encoding.ASCII.GetString(wide, 8, 6));
            socket.Send(Encoding.ASCII.GetBytes("next\n"));
            Assert.Equal("txen\n", ReadLine(socket));
            socket.Close();
            // openssl prints the peer certificate line on its own schedule, so the test polls
            // Output for up to 100 × 100 ms, about 10 s, before asserting.
            for (int i = 0; i < 100 && !server.Server.Output.Contains("Peer certificate"); i++)
                Thread.Sleep(100);
            Assert.Contains("Peer certificate: CN = evbedex-client", server.Server.Output);
        }

        [Fact]
        public void AListeningSecureSocketAcceptsPlainConnections()
        {
            // The listener keeps its default settings, and the test expects sockets it accepts to
            // exchange plain text with a plain TcpClient.
            SecureSocket listener = new SecureSocket();
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(2);
            foreach (bool async in new[] { false, true })
            {
                using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndPoint).Port))
                {
                    // The first pass uses Accept and the second uses BeginAccept/EndAccept, so
                    // both accept paths are checked to return a working SecureSocket.
                    SecureSocket accepted = async ? listener.EndAccept(listener.BeginAccept(null, null)) : listener.Accept();
                    client.GetStream().Write(Encoding.ASCII.GetBytes("ping\n"), 0, 5);
                    Assert.Equal("ping\n", ReadLine(accepted));
                    accepted.Send(Encoding.ASCII.GetBytes("pong\n"));
                    // StreamReader.ReadLine strips the line ending, which is why pong is compared
                    // without a newline.
                    Assert.Equal("pong", new StreamReader(client.GetStream()).ReadLine());
                    accepted.Close();
                }
            }
            listener.Close();
        }

        [Fact]
        public void StartsTlsAfterAPlainExchange()
        {
            SecureSocket socket = Secure("evbedex-client");
            // The STARTTLS exchange with the front has to happen in clear, so TLS is off while
            // connecting.
            socket.SecureProtocol = SecureSocket.SecureProtocols.Disabled;
            socket.Connect(new IPEndPoint(IPAddress.Loopback, server.FrontPort));
            socket.Send(Encoding.ASCII.GetBytes("STARTTLS\r\n"));
            Assert.Equal("220 ready\r\n", ReadLine(socket));
            // TLS is switched on only after the 220 reply, right before StartTLS.
            socket.SecureProtocol = SecureSocket.SecureProtocols.TLS1_CLIENT;
            socket.StartTLS();
            Assert.True(socket.SecureConnection);
            socket.Send(Encoding.ASCII.GetBytes("after starttls\n"));
            // The reversed reply comes from the TLS server through the front's relay, which proves
            // the upgraded channel works end to end.
            Assert.Equal("slttrats retfa\n", ReadLine(socket));
            socket.Close();
        }

        [Fact]
        public void ACertificateMissingFromTheStoreFails()
        {
            SecureSocket socket = Secure("nobody-here");
            // Assert.Throws<Exception> matches only the exact Exception type, not a subclass, so
            // this also pins the thrown type.
            Exception failure = Assert.Throws<Exception>(() => socket.Connect(new IPEndPoint(IPAddress.Loopback, server.Port)));
            Assert.Equal("Could not find certificate nobody-here in store", failure.Message);
            socket.Close();
            SecureSocket noStore = Secure("evbedex-client");
            // No folder of this name exists under the store path. Only MY was created.
            noStore.CertificateStoreName = "Missing";
            Assert.Equal("Could not open certificate store: Missing", Assert.Throws<Exception>(() => noStore.Connect(new IPEndPoint(IPAddress.Loopback, server.Port))).Message);
            noStore.Close();
        }
    }
}
