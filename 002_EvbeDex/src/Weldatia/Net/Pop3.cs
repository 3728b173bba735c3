/*
 * POP3 client, together with the two worker classes behind its message and header retrieval. Pop3
 * owns the socket and the events. Connect, Login and Quit talk to the server directly through
 * Command, while GetMessages, GetHeaders and CancelDeletes hand a TimedMethod to Run, which starts
 * it and throws any exception it recorded. The retrieval workers run on a background thread and
 * send RETR or TOP for each message. They read the reply lines up to the lone dot, parse them into
 * the Message and raise the matching event. Each worker ends through Done with NotConnected for
 * lost-connection socket errors and Connected otherwise.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Weldatia.Net;
using System.Collections;
using Weldatia.Net.Mime;
using Weldatia.Net.Sockets;

/// <summary>
/// The Weldatia Namespace.
/// </summary>
namespace Weldatia.Net
{
    /// <summary>
    /// This this private class is needed in the GetMessages Method
    /// </summary>
    /// <internalonly/>
    class RetrieveMessagesMethod : TimedMethod
    {
        /// <summary>
        /// The timeout is kept here and passed to StartTimer when the worker starts; the base
        /// constructor receives only the client and the async result.
        /// </summary>
        private int m_Timeout;
        private IEnumerable m_Messages;

        public RetrieveMessagesMethod(Pop3 pop, IEnumerable Messages, int Timeout)
            : base(pop, null)
        {
            m_Messages = Messages;
            m_Timeout = Timeout;
        }

        public RetrieveMessagesMethod(Pop3 pop, IEnumerable Messages, int Timeout, AsyncResult ar)
            : base(pop, ar)
        {
            m_Messages = Messages;
            m_Timeout = Timeout;
        }

        internal override void Start()
        {
            m_Thread = new Thread(new ThreadStart(this.Execute));
            m_Thread.IsBackground = true;
            m_Thread.Start();
            StartTimer(m_Timeout);
            Wait();
        }


        private void Execute()
        {
            try
            {
                string msg = null;
                bool status = false;
                m_Pop.FireStateChanged(Pop3.States.RetrievingMessage);
                int count = 0;                
                // This first pass only counts the messages, so progress can report message i of
                // count. Because foreach casts each element to Message, an element of the wrong
                // type throws before any RETR is sent.
                foreach (Weldatia.Net.Mime.Message m in m_Messages)
                {
                    m.PopID.ToString();
                    count++;
                }
                System.Collections.IEnumerator enummessages = m_Messages.GetEnumerator();
                // The enumeration restarts from the beginning for the second pass, and the loop
                // then steps it exactly count times.
                enummessages.Reset();
                for (int i = 0; i < count; i++)
                {
                    enummessages.MoveNext();
                    Weldatia.Net.Mime.Message m = (Weldatia.Net.Mime.Message)enummessages.Current;
                    System.IO.Stream stream = null;

                    SendCommand("RETR " + m.PopID.ToString() + "\r\n");
                    msg = ReadResponse(ref status);
                    if (status)
                    {
                        // When no handler supplies a stream, the message is read into a new
                        // MemoryStream.
                        m_Pop.FireGetStream(m, ref stream);
                        if (stream == null)
                        {
                            stream = new System.IO.MemoryStream();
                        }
                        // Both seeks require a seekable stream: writing starts at 0, and after
                        // reading the stream is rewound so Parse sees the whole message.
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        ReadMessage(stream, m, i + 1, count);

                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        m.Parse(stream);

                        m_Pop.FireMessageReceived(m);
                    }
                    else
                    {
                        // A reply that is not OK stops the whole batch. Messages already handled
                        // keep their parsed content, and their events have already fired.
                        Done(new ProtocolException(msg, 0), Pop3.States.Connected);
                        return;
                    }
                    RestartTimer();
                }
                Done(null, Pop3.States.Connected);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                switch (e.ErrorCode)
                {
                    // Connection reset 
                    case (int)System.Net.Sockets.SocketError.NetworkDown:
                    // NotConnected; any other socket error leaves it Connected.
                    case (int)System.Net.Sockets.SocketError.NetworkReset:
                    case (int)System.Net.Sockets.SocketError.ConnectionAborted:
                    case (int)System.Net.Sockets.SocketError.ConnectionReset:
                    case (int)System.Net.Sockets.SocketError.NotConnected:
                        Done(e, Pop3.States.NotConnected);
                        break;
                    default:
                        Done(e, Pop3.States.Connected);
                        break;
                }
            }
            catch (Exception e)
            {
                Done(e, Pop3.States.Connected);
            }
        }

        private void ReadMessage(Stream stream, Weldatia.Net.Mime.Message Message, int msgnum, int count)
        {
            // The writer is flushed but never disposed, because disposing a StreamWriter also
            // closes the stream it wraps, and Parse still has to read that stream.
            StreamWriter Outputstream = new StreamWriter(stream);

            byte[] buffer = new byte[1000];
            char[] chars;
            int n, bytes = 0;
            LineBuffer lbuf = new LineBuffer();
            ASCIIEncoding An = new ASCIIEncoding();

            while ((n = m_Pop.m_Socket.Receive(buffer, buffer.Length, System.Net.Sockets.SocketFlags.None)) > 0)
            {
                if (n == 0)
                {
                    break;
                }
                // ASCIIEncoding decodes each byte above 127 as '?'.
                chars = An.GetChars(buffer, 0, n);
                string s = new string(chars);
                // Received text goes into the LineBuffer, and complete lines are read back out of
                // it until ReadLine returns null.
                lbuf.Write(s);
                while ((s = lbuf.ReadLine()) != null)
                {
                    m_Pop.FireDebug(s, DebugModes.Verbose);

                    // The terminating line is matched either as a bare dot or as a dot followed by
                    // CRLF, so it is found whichever form ReadLine returns.
                    if (s.Length == 1 && s.Substring(0, 1) == "." || s == ".\r\n")
                    {
                        // The three bytes of the dot-CRLF terminator are left out of this chunk's
                        // count; a final 200-byte chunk adds 197.
                        bytes += n - 3;
                        m_Pop.FireProgress(Message, msgnum, count, bytes, Message.Size);
                        Outputstream.Flush();
                        return;
                    }
                    // handle the "byte stuffing" , as defined in the POP3 spec, once the line is
                    // known not to be the terminator: ".." stands for a line holding one dot.
                    if (s.Length > 1 && s[0] == '.' && s[1] == '.')
                    {
                        s = s.Substring(1);
                    }
                    Outputstream.WriteLine(s);
                }
                // bytes is the running count of bytes received for this message and is reported
                // against Message.Size.
                bytes += n;
                m_Pop.FireProgress(Message, msgnum, count, bytes, Message.Size);
            }
        }
    }
    /// <summary>
    /// This this private class is needed in the GetHeaders Method
    /// </summary>
    /// <internalonly/>
    class RetrieveHeadersMethod : TimedMethod
    {
        /// <summary>
        /// This is the per-message timeout, handled the same way as in RetrieveMessagesMethod.
        /// </summary>
        private int m_Timeout;
        private IEnumerable m_Messages;

        public RetrieveHeadersMethod(Pop3 pop, IEnumerable Messages, int Timeout)
            : base(pop, null)
        {
            m_Messages = Messages;
            m_Timeout = Timeout;
        }

        public RetrieveHeadersMethod(Pop3 pop, IEnumerable Messages, int Timeout, AsyncResult ar)
            : base(pop, ar)
        {
            m_Messages = Messages;
            m_Timeout = Timeout;
        }

        internal override void Start()
        {
            m_Thread = new Thread(new ThreadStart(this.Execute));
            m_Thread.IsBackground = true;
            m_Thread.Start();
            StartTimer(m_Timeout);
            Wait();
        }

        private void Execute()
        {
            try
            {
                string msg = null;
                bool status = false;
                MemoryStream stream;
                int size;
                m_Pop.FireStateChanged(Pop3.States.RetrievingHeaders);

                foreach (Weldatia.Net.Mime.Message m in m_Messages)
                {
                    // TOP with 0 body lines asks the server for only the header block of the
                    // message numbered PopID.
                    SendCommand("TOP " + m.PopID.ToString() + " 0\r\n");
                    msg = ReadResponse(ref status);

                    if (status)
                    {
                        stream = ReadHeaders();
                        stream.Seek(0, SeekOrigin.Begin);
                        // Parse can overwrite Size, so the value held before the call is put back
                        // if Parse leaves 0. For example, a size of 4321 survives a header parse
                        // that sets Size to 0.
                        size = m.Size;
                        m.Parse(stream);
                        if (m.Size == 0)
                        {
                            m.Size = size;
                        }
                        m_Pop.FireHeadersReceived(m);
                    }
                    else
                    {
                        // A reply that is not OK ends the batch; headers handled earlier stay
                        // parsed, and their events have already fired.
                        Done(new ProtocolException(msg, 0), Pop3.States.Connected);
                        return;
                    }
                    RestartTimer();
                }
                Done(null, Pop3.States.Connected);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                switch (e.ErrorCode)
                {
                    // Connection reset 
                    case (int)System.Net.Sockets.SocketError.NetworkDown:
                    case (int)System.Net.Sockets.SocketError.NetworkReset:
                    case (int)System.Net.Sockets.SocketError.ConnectionAborted:
                    case (int)System.Net.Sockets.SocketError.ConnectionReset:
                    case (int)System.Net.Sockets.SocketError.NotConnected:
                        Done(e, Pop3.States.NotConnected);
                        break;
                    default:
                        Done(e, Pop3.States.Connected);
                        break;
                }
            }
            catch (Exception e)
            {
                Done(e, Pop3.States.Connected);
            }
        }
        /// <summary>
        /// Reads header lines up to the lone-dot terminator into a new MemoryStream and returns it
        /// without rewinding; the caller seeks to 0 before parsing.
        /// </summary>
        private MemoryStream ReadHeaders()
        {

            StreamWriter stream = new StreamWriter(new MemoryStream());

            byte[] buffer = new byte[1000];
            char[] chars;
            int n;

            LineBuffer lbuf = new LineBuffer();
            ASCIIEncoding An = new ASCIIEncoding();

            while ((n = m_Pop.m_Socket.Receive(buffer, buffer.Length, System.Net.Sockets.SocketFlags.None)) > 0)
            {
                if (n == 0)
                {
                    break;
                }
                chars = An.GetChars(buffer, 0, n);
                string s = new string(chars);
                lbuf.Write(s);
                while ((s = lbuf.ReadLine()) != null)
                {
                    // Header lines are logged at the Normal debug level, while message lines in
                    // ReadMessage use Verbose.
                    m_Pop.FireDebug(s, DebugModes.Normal);

                    if (s.Length == 1 && s.Substring(0, 1) == "." || s == ".\r\n")
                    {
                        stream.Flush();
                        // The writer is flushed but not disposed before its MemoryStream is handed
                        // back, so the stream stays open for the caller.
                        return (MemoryStream)stream.BaseStream;
                    }
                    stream.WriteLine(s);
                }
            }
            // This line is reached when Receive returns 0 before the terminator arrives.
            return (MemoryStream)stream.BaseStream;
        }
    }
}

namespace Weldatia.Net
{
    /// <summary>
    /// POP3 client: connect, log in, then retrieve messages or their headers, cancel deletes
    /// and quit. The retrievals run their method classes with Timeout seconds per message.
    /// </summary>
    public class Pop3
    {
        public enum States
        {
            /// <summary>
            /// NotConnected is 0, which makes it the enum's default and the initial value of
            /// m_State.
            /// </summary>
            NotConnected = 0,
            Connected,
            RetrievingMessage,
            RetrievingHeaders,
            CancelingDeletes
        }

        public delegate void StateChangedHandler(Pop3 pop, States state);
        /// <summary>
        /// The stream is passed by ref so a handler can replace it with its own destination.
        /// RetrieveMessagesMethod then seeks it, writes the message into it and rewinds it for
        /// parsing.
        /// </summary>
        public delegate void GetStreamHandler(Pop3 pop, Message message, ref Stream stream);
        public delegate void MessageHandler(Pop3 pop, Message message);
        public delegate void ProgressHandler(Pop3 pop, Message message, int messageNumber, int count, int bytes, int size);

        public event StateChangedHandler StateChanged;
        public event DebugEventHandler Debug;
        public event GetStreamHandler GetStream;
        public event MessageHandler MessageReceived;
        public event MessageHandler HeadersReceived;
        public event ProgressHandler Progress;

        /// <summary>
        /// The value is read when GetMessages, GetHeaders or CancelDeletes builds its worker, so a
        /// change applies from the next call.
        /// </summary>
        public int Timeout = 30;
        /// <summary>
        /// Connect sets the socket, and the worker classes receive message data from it directly.
        /// </summary>
        internal Weldatia.Net.Sockets.Socket m_Socket;
        private States m_State = States.NotConnected;

        public States State
        {
            get { return m_State; }
        }

        internal void FireStateChanged(States state)
        {
            // m_State is updated before the event fires, so handlers that read State see the new
            // value.
            m_State = state;
            if (StateChanged != null)
                StateChanged(this, state);
        }

        internal void FireDebug(string text, DebugModes mode)
        {
            if (Debug != null)
                Debug(this, text, mode);
        }

        internal void FireGetStream(Message message, ref Stream stream)
        {
            if (GetStream != null)
                GetStream(this, message, ref stream);
        }

        internal void FireMessageReceived(Message message)
        {
            if (MessageReceived != null)
                MessageReceived(this, message);
        }

        internal void FireHeadersReceived(Message message)
        {
            if (HeadersReceived != null)
                HeadersReceived(this, message);
        }

        internal void FireProgress(Message message, int messageNumber, int count, int bytes, int size)
        {
            if (Progress != null)
                Progress(this, message, messageNumber, count, bytes, size);
        }

        /// <summary>
        /// Connects and reads the greeting, which must be +OK
        /// </summary>
        public void Connect(string host, int port)
        {
            m_Socket = new Weldatia.Net.Sockets.Socket();
            m_Socket.Connect(host, port);
            // The state becomes Connected before the greeting is checked, so a greeting that is
            // not +OK throws while State already reports Connected.
            FireStateChanged(States.Connected);
            Command(null);
        }

        /// <summary>
        /// Logs in with USER and PASS
        /// </summary>
        public void Login(string user, string password)
        {
            Command("USER " + user + "\r\n");
            // If USER is rejected, Command throws and PASS is never sent.
            Command("PASS " + password + "\r\n");
        }

        /// <summary>
        /// Retrieves the messages (numbered by PopID) whole, into the stream that the GetStream
        /// event hands over or into memory, and parses each into its Message
        /// </summary>
        public void GetMessages(IEnumerable messages)
        {
            Run(new RetrieveMessagesMethod(this, messages, Timeout));
        }

        /// <summary>
        /// Retrieves the header of each message (TOP n 0) and parses it into its Message
        /// </summary>
        public void GetHeaders(IEnumerable messages)
        {
            Run(new RetrieveHeadersMethod(this, messages, Timeout));
        }

        /// <summary>
        /// Undoes the deletes marked in this session (RSET)
        /// </summary>
        public void CancelDeletes()
        {
            Run(new CancelDeletesMethod(this, Timeout));
        }

        public void Quit()
        {
            try
            {
                Command("QUIT\r\n");
            }
            finally
            {
                // The finally block closes the socket and sets NotConnected even when sending QUIT
                // fails or the reply is not +OK.
                m_Socket.Close();
                FireStateChanged(States.NotConnected);
            }
        }

        private static void Run(TimedMethod method)
        {
            // Run relies on Start returning only after the worker has finished; any recorded
            // exception is then thrown on the caller's thread.
            method.Start();
            if (method.Exception != null)
                throw method.Exception;
        }

        /// <summary>
        /// Sends the command (none for the greeting) and requires a +OK reply
        /// </summary>
        private string Command(string command)
        {
            // Each command gets a new CommandResponseProtocol wrapping this client. A reply that
            // is not +OK becomes the message of a ProtocolException with code 0.
            CommandResponseProtocol protocol = new CommandResponseProtocol(this);
            if (command != null)
                protocol.SendCommand(command);
            bool ok = false;
            string reply = protocol.ReadResponse(ref ok);
            if (!ok)
                throw new ProtocolException(reply, 0);
            return reply;
        }
    }
}
