/*
 * Drives the POP3 client against the shared pop3 collection server and a small in-process server,
 * checking connection tests, the three delete options, TLS and the line-level ClientConnection.
 * Each test gets a fresh temp store folder that the client fills with .eml files and uidl.dat, and
 * Dispose deletes it. Message builds bodies full of dot-led lines, and each stored file must match
 * the delivered bytes exactly; Stored reads the store back ordered by size. RefusingPop3 refuses
 * one RETR or DELE once and applies deletions only at session end, to show no message is lost or
 * fetched twice when a command fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using EvbeDex.Common.POP3Client;
using EvbeDex.Common.SmtpClient;
using Xunit;

namespace EvbeDex.Tests.Common
{
    [Collection("pop3")]
    public class Pop3ClientTests : IDisposable
    {
        private readonly Pop3Server server;
        /// <summary>
        /// Unique per instance, and xUnit creates one instance per test, so tests never share
        /// stored files.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "evbedex-store-" + Guid.NewGuid().ToString("n"));

        public Pop3ClientTests(Pop3Server server)
        {
            this.server = server;
            // The server is a collection fixture shared by every test in the pop3 collection, so
            // it is emptied before each one.
            server.Empty();
            Directory.CreateDirectory(store);
        }

        public void Dispose()
        {
            Directory.Delete(store, true);
        }

        private static string Message(string subject, int bodyLines)
        {
            StringBuilder text = new StringBuilder("From: a@example.com\r\nTo: alice@example.com\r\nSubject: " + subject + "\r\n\r\n");
            for (int i = 0; i < bodyLines; i++)
                text.Append(i % 3 == 0 ? ".dot line " : i % 3 == 1 ? "..two dots " : "plain ").Append(i).Append("\r\n");
            text.Append(".\r\nlast line\r\n");
            return text.ToString();
        }

        private POP3Client Client(POP3ClientAccountSettings.DeleteOptions option, List<string> events, bool tls = false)
        {
            // The TLS case connects by the name localhost, used for the certificate check; the
            // plain case uses the loopback address.
            POP3ClientAccountSettings settings = new POP3ClientAccountSettings(tls ? "localhost" : "127.0.0.1", tls ? server.TlsPort : server.Port, "alice", "secret");
            settings.deleteOption = option;
            settings.UseSSL = tls;
            POP3Client client = new POP3Client(settings, store) { UserData = "mine" };
            // Records the message index, the UserData the client passes on, and whether the file
            // is already on disk when the event fires.
            client.messageReceivedEvent += (sender, e) => events.Add("received " + e.Index + " " + e.userdata + " " + File.Exists(e.Filename));
            client.sessionCompletedEvent += c => events.Add("completed " + c.Success);
            // Only the PASS command is recorded, from CMD onward, so the expected list can show
            // the password masked.
            client.logEvent += text => { if (text.Contains("PASS")) events.Add("log " + text.Substring(text.IndexOf("CMD"))); };
            return client;
        }

        /// <summary>
        /// Ordered by length; tests deliver messages in rising size, so this order matches delivery
        /// order.
        /// </summary>
        private byte[][] Stored()
        {
            return Directory.GetFiles(store, "*.eml").Select(File.ReadAllBytes).OrderBy(b => b.Length).ToArray();
        }

        [Fact]
        public void TestConnectionReportsLoginAndConnectFailures()
        {
            POP3Client good = new POP3Client(new POP3ClientAccountSettings("127.0.0.1", server.Port, "alice", "secret"), store);
            Assert.True(good.TestConnection());
            POP3Client wrong = new POP3Client(new POP3ClientAccountSettings("127.0.0.1", server.Port, "alice", "wrong"), store);
            string failure = null;
            // The handler gets a reason text and the settings; the expected string below shows the
            // reason's format.
            wrong.OnLoginFailure += (reason, settings) => failure = reason + " " + settings.userName;
            Assert.False(wrong.TestConnection());
            Assert.Equal("LoginFailed", wrong.LastTestResult);
            Assert.Equal("[127.0.0.1:alice] Login failed. alice", failure);
            // No server is started on this port, so the client reports CouldNotConnect rather than
            // a login failure.
            POP3Client closed = new POP3Client(new POP3ClientAccountSettings("127.0.0.1", ServerProcess.FreePort(), "alice", "secret"), store);
            Assert.False(closed.TestConnection());
            Assert.Equal("CouldNotConnect", closed.LastTestResult);
            // The .invalid top-level domain never resolves, so the name lookup fails.
            Assert.False(new POP3Client(new POP3ClientAccountSettings("no-such-host.invalid", server.Port, "alice", "secret"), store).TestConnection());
        }

        [Fact]
        public void RetrievalDeletesAtTheEndOfTheSession()
        {
            byte[] small = server.Deliver(Message("one", 3));
            byte[] large = server.Deliver(Message("two", 900));
            List<string> events = new List<string>();
            POP3Client client = Client(POP3ClientAccountSettings.DeleteOptions.DeleteMailAtEndOfSession, events);
            // DoPOPRetrieval runs the whole session before returning; the events show each message
            // saved before its event fires and completion last.
            client.DoPOPRetrieval();
            Assert.Equal(new[] { small, large }, Stored());
            Assert.Equal(new[] { "log CMD: PASS ****", "received 1 mine True", "received 2 mine True", "completed True" }, events);
            Assert.Equal(0, server.Count);

            // A second round on the same client counts and fetches the mail there now.
            foreach (string file in Directory.GetFiles(store, "*.eml"))
                File.Delete(file);
            // A leading blank line makes the message start with CRLF, which must still be stored
            // as delivered; it stays the smallest, so it sorts first.
            byte[] third = server.Deliver("\r\n" + Message("three", 3));
            byte[] fourth = server.Deliver(Message("four", 50));
            byte[] fifth = server.Deliver(Message("five", 400));
            client.DoPOPRetrieval();
            Assert.Equal(new[] { third, fourth, fifth }, Stored());
            Assert.Equal(0, server.Count);
        }

        [Fact]
        public void RetrievalDeletesAsEachMessageDownloads()
        {
            byte[] first = server.Deliver(Message("one", 10));
            List<string> events = new List<string>();
            POP3Client client = Client(POP3ClientAccountSettings.DeleteOptions.DeleteMailAsItDownloads, events);
            // StartPOPRetrieval returns at once, so the loop polls for the completion event up to
            // 100 times 100 ms, ten seconds.
            client.StartPOPRetrieval();
            for (int i = 0; i < 100 && !events.Contains("completed True"); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal(new[] { first }, Stored());
            Assert.Contains("completed True", events);
            Assert.Equal(0, server.Count);
        }

        [Fact]
        public void LeavingMailOnTheServerFetchesOnlyNewMail()
        {
            byte[] first = server.Deliver(Message("one", 4));
            List<string> events = new List<string>();
            // LeaveMailOnServer records the messages seen in uidl.dat in the store.
            Client(POP3ClientAccountSettings.DeleteOptions.LeaveMailOnServer, events).DoPOPRetrieval();
            Assert.Equal(new[] { first }, Stored());
            Assert.True(File.Exists(Path.Combine(store, "uidl.dat")));

            foreach (string file in Directory.GetFiles(store, "*.eml"))
                File.Delete(file);
            byte[] second = server.Deliver(Message("two", 40));
            events.Clear();
            // A new client reads uidl.dat from the same store and skips message 1, so only message
            // 2 is downloaded, reported under index 2, and both stay on the server.
            Client(POP3ClientAccountSettings.DeleteOptions.LeaveMailOnServer, events).DoPOPRetrieval();
            Assert.Equal(new[] { second }, Stored());
            Assert.Equal(new[] { "log CMD: PASS ****", "received 2 mine True", "completed True" }, events);
            Assert.Equal(2, server.Count);
        }

        [Fact]
        public void RetrievalWorksOverTls()
        {
            byte[] message = server.Deliver(Message("secure", 200));
            List<string> events = new List<string>();
            Client(POP3ClientAccountSettings.DeleteOptions.DeleteMailAtEndOfSession, events, true).DoPOPRetrieval();
            Assert.Equal(new[] { message }, Stored());
            Assert.Contains("completed True", events);
            Assert.Equal(0, server.Count);
        }

        /// <summary>
        /// Substring(9, 1) takes the first character after "Subject: ", the one-letter uid
        /// RefusingPop3 puts there.
        /// </summary>
        private string[] StoredSubjects()
        {
            // A refused RETR leaves its empty file behind.
            return Directory.GetFiles(store, "*.eml").Select(File.ReadAllText).Where(t => t.Length > 0).Select(t => t.Substring(9, 1)).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void RefusedDeletesAndDownloadsLoseNoMessage()
        {
            // After a refused DELE the client logs on again; the QUIT has removed the messages before it.
            using (RefusingPop3 pop = new RefusingPop3("a", "b", "c") { RefuseDele = "b" })
            {
                // Each message is deleted right after it downloads, so the refusal hits the DELE
                // of the second one.
                POP3ClientAccountSettings settings = new POP3ClientAccountSettings("127.0.0.1", pop.Port, "alice", "secret");
                settings.deleteOption = POP3ClientAccountSettings.DeleteOptions.DeleteMailAsItDownloads;
                new POP3Client(settings, store).DoPOPRetrieval();
                // Each subject is stored exactly once, so the second session neither fetches b
                // again nor misses c, and the empty mailbox shows every message was deleted.
                Assert.Equal(new[] { "a", "b", "c" }, StoredSubjects());
                Assert.Empty(pop.Mailbox);
            }
            foreach (string file in Directory.GetFiles(store))
                File.Delete(file);

            // A message that fails to download is fetched in the next round.
            using (RefusingPop3 pop = new RefusingPop3("a", "b", "c") { RefuseRetr = "b" })
            {
                POP3ClientAccountSettings settings = new POP3ClientAccountSettings("127.0.0.1", pop.Port, "alice", "secret");
                settings.deleteOption = POP3ClientAccountSettings.DeleteOptions.LeaveMailOnServer;
                // The first round is refused b's RETR; the second client reads uidl.dat, fetches b
                // and skips a and c, or a subject would appear twice.
                new POP3Client(settings, store).DoPOPRetrieval();
                new POP3Client(settings, store).DoPOPRetrieval();
                Assert.Equal(new[] { "a", "b", "c" }, StoredSubjects());
            }
        }

        /// <summary>
        /// A POP3 server of the test's own on 127.0.0.1, for what dovecot doesn't do on request: it
        /// refuses the DELE or RETR of one message the first time, and renumbers the mailbox at QUIT.
        /// </summary>
        private sealed class RefusingPop3 : IDisposable
        {
            /// <summary>
            /// Message number n refers to entry n - 1; the key is the uid and the value the message
            /// text.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Mailbox = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Each names the uid whose command is refused; any refusal clears both, so at most one
            /// command is refused per server.
            /// </summary>
            public string RefuseDele, RefuseRetr;
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The listener is bound to port 0, so the system picks a free port, read back here
            /// after Start.
            /// </summary>
            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            public RefusingPop3(params string[] uids)
            {
                foreach (string uid in uids)
                    Mailbox.Add(new KeyValuePair<string, string>(uid, "Subject: " + uid + "\r\n\r\nbody\r\n"));
                listener.Start();
                // A background thread can't keep the test process alive.
                new System.Threading.Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                // Any socket or stream error, or the stopped listener, ends the serving thread.
                try
                {
                    // One client at a time, with deletions tracked per session.
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            StreamReader reader = new StreamReader(client.GetStream());
                            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                            HashSet<string> deleted = new HashSet<string>();
                            writer.WriteLine("+OK ready");
                            string line;
                            while ((line = reader.ReadLine()) != null && line != "QUIT")
                            {
                                string[] words = line.Split(' ');
                                int n;
                                // A missing or non-numeric argument leaves n at 0, giving a null
                                // uid, which makes RETR or DELE fail.
                                int.TryParse(words.Length > 1 ? words[1] : "", out n);
                                string uid = n > 0 && n <= Mailbox.Count ? Mailbox[n - 1].Key : null;
                                // STAT reports a fixed size of 100, and UIDL lists "number uid"
                                // lines ended by a lone dot.
                                if (words[0] == "STAT")
                                    writer.WriteLine("+OK " + Mailbox.Count + " 100");
                                else if (words[0] == "UIDL")
                                    writer.Write("+OK\r\n" + string.Concat(Mailbox.Select((m, i) => (i + 1) + " " + m.Key + "\r\n")) + ".\r\n");
                                else if ((words[0] == "RETR" || words[0] == "DELE") && (uid == null || uid == (words[0] == "RETR" ? RefuseRetr : RefuseDele)))
                                {
                                    // Reached when the number is out of range or names the uid to
                                    // refuse.
                                    RefuseRetr = RefuseDele = null;
                                    writer.WriteLine("-ERR not now");
                                }
                                else if (words[0] == "RETR")
                                    writer.Write("+OK\r\n" + Mailbox[n - 1].Value + ".\r\n");
                                else
                                {
                                    // Every other command, USER and PASS included, gets +OK, so
                                    // any credentials pass; a DELE also marks its uid for removal
                                    // at session end.
                                    if (words[0] == "DELE")
                                        deleted.Add(uid);
                                    writer.WriteLine("+OK");
                                }
                            }
                            // Deletions take effect only when the session ends, by QUIT or a
                            // closed stream, and the remaining messages renumber from 1.
                            Mailbox.RemoveAll(m => deleted.Contains(m.Key));
                            writer.WriteLine("+OK bye");
                        }
                }
                catch (SocketException) { }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }

            public void Dispose()
            {
                // Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve.
                listener.Stop();
            }
        }

        [Fact]
        public void ClientConnectionSendsAndReadsLines()
        {
            ClientConnection connection = new ClientConnection("127.0.0.1", server.Port);
            // Connect(1) must return true before the greeting is read with a 5000 timeout.
            Assert.True(connection.Connect(1));
            string line;
            Assert.True(connection.ReadLineFromSocket(5000, out line));
            Assert.StartsWith("+OK", line);
            // SendLine sends the text as given, so the caller supplies the CRLF.
            connection.SendLine("QUIT\r\n");
            Assert.True(connection.ReadLineFromSocket(5000, out line));
            // Returned lines keep their CRLF.
            Assert.Equal("+OK Logging out\r\n", line);
            Assert.NotEqual("", connection.SessionID);
            connection.Close();
            Assert.False(connection.IsConnected);
        }

        [Fact]
        public void ClientConnectionReadsTlsRepliesAcrossRecordsAndRefusesAWrongName()
        {
            // The .key and .p12 paths come from the certificate path; openssl bundles certificate
            // and key into a PKCS#12 file with an empty password, which the peer loads with the
            // same empty password.
            string key = Path.ChangeExtension(server.CertificatePath, ".key"), p12 = Path.ChangeExtension(server.CertificatePath, ".p12");
            ServerProcess.Run("openssl", "pkcs12 -export -in " + server.CertificatePath + " -inkey " + key + " -out " + p12
                + " -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The peer acts as a TLS server on a random loopback port and splits one reply across
            // two records.
            Task peer = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (SslStream tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(new X509Certificate2(p12, ""));
                    // Two records sent together: the second one waits inside the client's SslStream.
                    tls.Write(Encoding.ASCII.GetBytes("+OK hel"));
                    tls.Write(Encoding.ASCII.GetBytes("lo\r\n"));
                    // Waits for one byte or the close from the client, so the stream isn't
                    // disposed before the client has read both records.
                    tls.ReadByte();
                }
            });
            // hostName is the name the server certificate is checked against, apart from the
            // connect address.
            ClientConnection connection = new ClientConnection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port) { UseSSL = true, hostName = "localhost" };
            Assert.True(connection.Connect(1));
            string line;
            Assert.True(connection.ReadLineFromSocket(3000, out line));
            // The two records join into one line.
            Assert.Equal("+OK hello\r\n", line);
            connection.Close();
            listener.Stop();

            ClientConnection wrongName = new ClientConnection("127.0.0.1", server.TlsPort) { UseSSL = true, hostName = "other.example" };
            // Connect returns false when the certificate doesn't match hostName.
            Assert.False(wrongName.Connect(1));
        }
    }
}
