/*
 * Tests the SMTP and POP3 clients against real local servers. SmtpServer runs a Python SMTP daemon
 * with a handler script, written at startup, that refuses recipients starting with nobody@ and
 * saves each accepted message as a numbered JSON file. Received reads those files back for
 * assertions. The SMTP tests count the files before sending so they look only at their own
 * messages, and one test uses a hand-written peer that stops answering partway through a send. The
 * POP3 tests share the collection's mail server, empty its mailbox first, deliver messages as
 * files and read them back through the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Weldatia.Net;
using Weldatia.Net.Mime;
using Xunit;

namespace EvbeDex.Tests.Common
{
    /// <summary>
    /// python3-aiosmtpd on 127.0.0.1 with a handler that stores each message it receives as
    /// JSON and refuses recipients at nobody@.
    /// </summary>
    public class SmtpServer : IDisposable
    {
        private readonly ServerProcess server = new ServerProcess();
        public readonly int Port = ServerProcess.FreePort();
        /// <summary>
        /// Folder the handler writes one JSON file into for each accepted message.
        /// </summary>
        public readonly string Inbox;

        public SmtpServer()
        {
            Inbox = Path.Combine(server.Folder, "inbox");
            Directory.CreateDirectory(Inbox);
            // handle_RCPT answers 550 for nobody@ addresses and adds every other address to the
            // envelope. handle_DATA bumps a counter and writes the sender, the recipients and the
            // decoded content as JSON. from_cli receives the inbox folder from the extra argument
            // after -c.
            server.Write("store.py", string.Join("\n",
                "import json, os",
                "class Store:",
                "    def __init__(self, folder):",
                "        self.folder, self.count = folder, 0",
                "    @classmethod",
                "    def from_cli(cls, parser, folder):",
                "        return cls(folder)",
                "    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):",
                "        if address.startswith('nobody@'):",
                "            return '550 5.1.1 No such user'",
                "        envelope.rcpt_tos.append(address)",
                "        return '250 OK'",
                "    async def handle_DATA(self, server, session, envelope):",
                "        self.count += 1",
                "        with open(os.path.join(self.folder, '%d.json' % self.count), 'w') as f:",
                "            json.dump({'from': envelope.mail_from, 'to': envelope.rcpt_tos, 'data': envelope.content.decode('utf-8', 'replace')}, f)",
                "        return '250 Message accepted'", ""));
            server.Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c store.Store " + Inbox, Port);
        }

        /// <summary>The messages received so far, as JSON text</summary>
        public string[] Received()
        {
            // Sorting by file name makes repeated calls return the files in the same order.
            return Directory.GetFiles(Inbox).OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class WeldatiaSmtpTests : IClassFixture<SmtpServer>
    {
        private readonly SmtpServer server;

        public WeldatiaSmtpTests(SmtpServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SendsToEveryRecipientAndReportsRefusedOnes()
        {
            // Counting first lets this test pass even after other tests have sent through the
            // shared fixture.
            int before = server.Received().Length;
            Smtp smtp = new Smtp();
            List<string> refused = new List<string>();
            int lastPosition = 0;
            // The handler receives each refused address as written in the header, display name
            // included.
            smtp.InvalidRecipient += (s, r) => refused.Add(r);
            // Records the position only from an event where position equals length, that is, a
            // finished send. Partial progress leaves the value unchanged.
            smtp.Progress += (s, m, position, length) => lastPosition = position == length ? position : lastPosition;
            smtp.Connect("127.0.0.1", server.Port);
            Assert.Equal(Smtp.States.Connected, smtp.State);

            Message plain = new Message("text", "plain");
            // A quoted display name containing a comma checks that the address parsing does not
            // split on that comma.
            plain.From = "\"Sender, A\" <sender@example.com>";
            // A semicolon-separated list in which the nobody address will be refused by the
            // server's handler.
            plain.To = "to@example.com; Nobody <nobody@example.com>";
            plain.CC = "cc@example.com";
            plain.BCC = "bcc@example.com";
            plain.Subject = "Plain";
            // The line that starts with a dot has to survive transfer unchanged, and the newlines
            // are expected to arrive as CRLF.
            plain.Data = "Hello\n.hidden dot line\nBye";
            smtp.SendMessage(plain);

            HtmlMessage html = new HtmlMessage("Plain version", "<p>HTML version</p>");
            html.From = "sender@example.com";
            html.To = "to@example.com";
            smtp.SendMessage(html);
            smtp.Quit();
            Assert.Equal(Smtp.States.NotConnected, smtp.State);

            string[] received = server.Received();
            Assert.Equal(before + 2, received.Length);
            Assert.Contains("\"from\": \"sender@example.com\"", received[before]);
            // The envelope lists the To, CC and BCC recipients in that order, and it leaves out
            // the refused one.
            Assert.Contains("\"to\": [\"to@example.com\", \"cc@example.com\", \"bcc@example.com\"]", received[before]);
            Assert.Contains("Hello\\r\\n.hidden dot line\\r\\nBye", received[before]);
            Assert.Contains("CC: cc@example.com", received[before]);
            // BCC belongs only in the envelope, so the message text from the data field on must
            // not contain it.
            Assert.DoesNotContain("bcc@", received[before].Substring(received[before].IndexOf("\"data\"")));
            Assert.Equal(new[] { "Nobody <nobody@example.com>" }, refused);
            Assert.True(lastPosition > 0);
            // The second message carries both a text/plain part and a text/html part.
            Assert.Contains("Content-Type: text/plain", received[before + 1]);
            Assert.Contains("Plain version", received[before + 1]);
            Assert.Contains("Content-Type: text/html", received[before + 1]);
            Assert.Contains("<p>HTML version</p>", received[before + 1]);
        }

        [Fact]
        public void AddressTextSplitsIntoNameAndAddress()
        {
            Weldatia.Net.Mime.EmailAddress address = new Weldatia.Net.Mime.EmailAddress { Text = "\"Doe, Jane\" <jane@example.com>" };
            Assert.Equal("jane@example.com", address.Address);
            Assert.Equal("Doe, Jane", address.FriendlyName);
            Assert.Equal("\"Doe, Jane\" <jane@example.com>", address.Format);
        }

        [Fact]
        public void ADroppedConnectionEndsTheSendWithAnError()
        {
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // The peer greets, answers the first command with 250, reads once more and then closes
            // the connection without replying.
            Thread peer = new Thread(() =>
            {
                using (System.Net.Sockets.TcpClient client = listener.AcceptTcpClient())
                {
                    System.Net.Sockets.NetworkStream stream = client.GetStream();
                    byte[] greeting = System.Text.Encoding.ASCII.GetBytes("220 hi\r\n");
                    stream.Write(greeting, 0, greeting.Length);
                    stream.Read(new byte[100], 0, 100);
                    byte[] ehlo = System.Text.Encoding.ASCII.GetBytes("250 ok\r\n");
                    stream.Write(ehlo, 0, ehlo.Length);
                    stream.Read(new byte[100], 0, 100);
                }
            });
            peer.Start();
            // The send must fail within 10 seconds of connecting, so it is the closed connection
            // that ends it, not a long wait.
            Smtp smtp = new Smtp { Timeout = 20 };
            smtp.Connect("127.0.0.1", port);
            DateTime start = DateTime.UtcNow;
            Message message = new Message("text", "plain") { From = "a@example.com", To = "b@example.com", Data = "x" };
            Assert.ThrowsAny<Exception>(() => smtp.SendMessage(message));
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10));
            listener.Stop();
        }
    }

    [Collection("pop3")]
    public class WeldatiaPop3Tests
    {
        private readonly Pop3Server server;

        public WeldatiaPop3Tests(Pop3Server server)
        {
            this.server = server;
            // xUnit builds a new test class instance for each test while the server is shared, so
            // emptying here gives every test a fresh mailbox.
            server.Empty();
        }

        /// <summary>
        /// The plain part holds a line that is just a dot and a line that starts with two dots.
        /// POP3 sends both dot-stuffed, and the client has to unstuff them back to what was stored.
        /// </summary>
        private const string Multipart = "From: Sender <sender@example.com>\r\nTo: alice@example.com\r\nSubject: Report\r\n"
            + "Content-Type: multipart/alternative; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain\r\n\r\nPlain body\r\n.\r\n..two\r\n"
            + "--b1\r\nContent-Type: text/html\r\n\r\n<p>HTML body</p>\r\n--b1--\r\n";

        [Fact]
        public void RetrievesWholeMessagesHeadersAndCancelsDeletes()
        {
            server.Deliver(Multipart);
            server.Deliver("From: other@example.com\r\nSubject: Second\r\n\r\nline\r\n");
            Pop3 pop = new Pop3();
            List<string> events = new List<string>();
            MemoryStream handedOver = new MemoryStream();
            // For message 1 the raw text goes to handedOver instead, and the message is still
            // parsed, as the later assertions on first show.
            pop.GetStream += (Pop3 p, Message m, ref Stream stream) => { if (m.PopID == 1) stream = handedOver; };
            pop.MessageReceived += (p, m) => events.Add("received " + m.PopID);
            pop.HeadersReceived += (p, m) => events.Add("headers " + m.PopID);
            // Progress can fire many times per message, so only the first event for each message
            // number is recorded.
            pop.Progress += (p, m, number, count, bytes, size) => { if (!events.Contains("progress " + number + "/" + count)) events.Add("progress " + number + "/" + count); };
            pop.Connect("127.0.0.1", server.Port);
            pop.Login("alice", "secret");

            Message first = new Message("text", "plain") { PopID = 1 };
            Message second = new Message("text", "plain") { PopID = 2 };
            // For each message, its progress event comes before its received event, and the
            // messages come in the order requested.
            pop.GetMessages(new[] { first, second });
            Assert.Equal(new[] { "progress 1/2", "received 1", "progress 2/2", "received 2" }, events);
            Assert.Equal("Report", first.Subject);
            Assert.Equal("Sender <sender@example.com>", first.From);
            Assert.Equal(2, first.Parts.Count);
            // Body lines come back unstuffed and joined with Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, "Plain body", ".", "..two"), ((Part)first.Parts[0]).Body);
            Assert.Equal("<p>HTML body</p>", ((Part)first.Parts[1]).Body);
            Assert.StartsWith("From: Sender", System.Text.Encoding.UTF8.GetString(handedOver.ToArray()));
            // A single-part message's Data is the text after the blank line that ends the headers.
            Assert.Equal("line" + Environment.NewLine, second.Data);

            events.Clear();
            // GetHeaders fills in only the headers: Data stays empty and the preset Size is kept.
            Message header = new Message("text", "plain") { PopID = 2, Size = 99 };
            pop.GetHeaders(new[] { header });
            Assert.Equal(new[] { "headers 2" }, events);
            Assert.Equal("Second", header.Subject);
            Assert.Equal("", header.Data);
            Assert.Equal(99, header.Size);

            pop.CancelDeletes();
            Assert.Equal(Pop3.States.Connected, pop.State);
            // A message number that does not exist raises ProtocolException carrying the server's
            // -ERR reply.
            ProtocolException missing = Assert.Throws<ProtocolException>(() => pop.GetMessages(new[] { new Message("text", "plain") { PopID = 9 } }));
            Assert.StartsWith("-ERR", missing.Message);
            pop.Quit();
            // After CancelDeletes and Quit, both delivered messages are still there, counting new
            // and cur together.
            Assert.Equal(2, server.Count);

            // A fresh session checks that a wrong password fails at Login.
            Pop3 wrong = new Pop3();
            wrong.Connect("127.0.0.1", server.Port);
            Assert.Throws<ProtocolException>(() => wrong.Login("alice", "wrong"));
        }
    }
}
