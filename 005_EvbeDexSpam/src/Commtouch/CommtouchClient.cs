using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EvbeDex.ZallaLio.Mime;

namespace EvbeDex.Spam.Commtouch
{
    [Obsolete("Obsolete, use the COM component (CommtouchDaemon). We may decide to use this in the future if there's an issue, hence not deleted.")]
    public class CommtouchClient : IDisposable
    {
        #region Constructors and Destructor
        /// <summary>
        /// Only stores the endpoint; no socket is opened until ProcessMessage, so constructing an
        /// instance never touches the network.
        /// </summary>
        public CommtouchClient(string hostName, int port)
        {
            this.hostName = hostName;
            this.port = port;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Logging version, used when you want MIME Headers logged at the beginning
        /// </summary>
        /// <param name="toWhat">The stream to send the output to</param>
        public void EnableLogging(Stream toWhat)
        {
            // Log writes only after this writer exists; the parameterless EnableLogging sets the
            // flag but leaves logWriter null, so Log writes nothing there.
            logWriter = new StreamWriter(toWhat) { AutoFlush = true };
            loggingEnabled = true;
            Log("Commtouch Logging Enabled");
        }
        /// <summary>
        /// Logging version, used if you've disabled the regular Commtouch logging. This
        /// will result in you getting the MIME Headers, and Commtouch header logged, but 
        /// removing any duplicate MIME headers and the Message Entity
        /// </summary>
        public void EnableLogging()
        {
            loggingEnabled = true;
            Log("Nonredirected Commtouch Logging Enabled");
        }

        /// <summary>
        /// Sends the message from the file to the Commtouch host, and returns the result back
        /// </summary>
        /// <param name="message">MimeReader with full path to the file for the message to send to the Commtouch server</param>
        public CommtouchMessageResult ProcessMessage(MimeReader message)
        {
            // A new socket is created on every call and replaces the field, so Dispose closes only
            // the socket from the most recent call.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            var reader = message.GetStreamReader();
            string header = GetRequestHeader(message);

            socket.Connect(hostName, port);
            StreamToSocket(reader.BaseStream, header);
            string result = ReadResultFromSocket();
            // Logged before parsing so the log holds the raw reply exactly as received from the
            // socket.
            Log(result); // This is before we fill out the commtouch result, because we want a clean log


            CommtouchMessageResult sentResult = new CommtouchMessageResult();
            var resultReader = new StringReader(result);
            // Peek returns -1 at the end of the reply, which stops the loop.
            while (resultReader.Peek() > 0)
            {
                string line = resultReader.ReadLine();
                // tokens[1] is indexed for the spam header, so an "X-CTCH-Spam" line with no colon
                // value would throw here.
                string[] tokens = line.SplitAndTrim(':');
                string first = tokens[0];

                switch (first)
                {
                    case "X-CTCH-Spam":
                        sentResult.AntiSpamLevel = TranslateLevel(tokens[1]);
                        break;
                    case "X-CTCH-RefID":
                        // The value is rejoined from index 1, so a reference ID that itself
                        // contains colons is kept whole rather than cut at the first one.
                        sentResult.RefID = tokens.JoinRemainingParts(":", 1);
                        break;
                }
            }


            return sentResult;
        }

        /// <summary>
        /// Closes the socket to Commtouch
        /// </summary>
        public void Dispose()
        {
            if (socket != null && socket.Connected)
            {
                socket.Close();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Any value not listed, including a misspelled or differently cased one, falls back to
        /// Unknown rather than throwing.
        /// </summary>
        private static CommtouchAntiSpamLevel TranslateLevel(string value)
        {
            switch (value)
            {
                case "Confirmed":
                    return CommtouchAntiSpamLevel.Confirmed;
                case "Bulk":
                    return CommtouchAntiSpamLevel.Bulk;
                case "Suspected":
                    return CommtouchAntiSpamLevel.Suspected;
                case "Unknown":
                    return CommtouchAntiSpamLevel.Unknown;
                case "Nonspam":
                    return CommtouchAntiSpamLevel.Nonspam;
            }
            return CommtouchAntiSpamLevel.Unknown;
        }

        private static string GetRequestHeader(MimeReader message)
        {
            StringBuilder sb = new StringBuilder();
            var reader = message.GetStreamReader();
            //POST /ctasd/ClassifyMessage_Inline HTTP/1.0\r\n
            sb.AppendLine("POST /ctasd/ClassifyMessage_Inline HTTP/1.0");
            //User-Agent: Sample\r\n
            sb.AppendLine("User-Agent: Sample");
            //Accept: */*\r\n
            sb.AppendLine("Accept: */*");
            //Host: 127.0.0.1\r\n
            sb.AppendLine("Host: 127.0.0.1");

            string returnPathValue = message.Header.ReturnPath;
            // Each optional header carries its own CRLF so an empty value adds no bytes to the
            // body or to Content-Length.
            string returnPath = returnPathValue.IsNullOrEmpty() ? string.Empty : string.Format("X-CTCH-MailFrom: {0}\r\n", returnPathValue);
            string sendersIPValue = message.Header.SendersIP;
            string sendersIP = sendersIPValue.IsNullOrEmpty() ? string.Empty : string.Format("X-CTCH-SenderIP: {0}\r\n", sendersIPValue);
            //Content-Length: 1020\r\n (the 2 of the blank line below included)
            sb.AppendFormat("Content-Length:{0}\r\n", reader.BaseStream.Length + X_CTCH_PVer.Length + returnPath.Length + sendersIP.Length + 2);
            //\r\n
            sb.AppendLine();
            //X-CTCH-PVer: 0000001\r\n
            sb.Append(X_CTCH_PVer);
            sb.Append(returnPath);
            //X-CTCH-SenderIP: 192.168.169.33\r\n
            sb.Append(sendersIP);
            // A blank line separates the classifier headers from the message that follows.
            sb.Append("\r\n");
            return sb.ToString();
        }
        private string ReadResultFromSocket()
        {
            //Read the result from the socket
            byte[] buffer = new byte[1024];
            int avail = socket.Receive(buffer);
            StringBuilder result = new StringBuilder();
            StringWriter writer = new StringWriter(result);
            // Reads until Receive returns 0, meaning the server closed its side, so the reply is
            // complete only once the connection is shut down.
            while (avail > 0)
            {
                writer.Write(Encoding.ASCII.GetString(buffer, 0, avail));
                avail = socket.Receive(buffer);
            }
            socket.Disconnect(true);
            return result.ToString();
        }
        private void StreamToSocket(Stream input, string header)
        {
            using (NetworkStream sender = new NetworkStream(socket))
            {
                byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                sender.Write(headerBytes, 0, headerBytes.Length);
                Log(header);
                byte[] buffer = new byte[1024];
                int total = 0;
                // Loops on the stream length instead of stopping when Read returns 0, so the
                // stream has to report its true length.
                while (total < input.Length)
                {
                    int bytesRead = input.Read(buffer, 0, buffer.Length);
                    total += bytesRead;
                    sender.Write(buffer, 0, bytesRead);
                    // Converting each chunk to text costs work, so it is done only when logging is
                    // on.
                    if (loggingEnabled)
                    {
                        Log(Encoding.ASCII.GetString(buffer, 0, bytesRead));
                    }
                }
                sender.Flush();
            }
        }
        private void Log(string toLog)
        {
            if (loggingEnabled && logWriter != null)
            {
                logWriter.WriteLine(toLog);
            }
        }
        #endregion

        #region Private Attributes
        private readonly string hostName;
        private readonly int port;
        private Socket socket;
        private bool loggingEnabled;
        private StreamWriter logWriter;
        private const string REQUEST_PROTOCOL_VERSION = "0000001";
        private const string X_CTCH_PVer = "X-CTCH-PVer: " + REQUEST_PROTOCOL_VERSION + "\r\n";
        #endregion
    }
}
