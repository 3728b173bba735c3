using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Text;
using System.Threading;

namespace EvbeDex.Common.SmtpClient
{
    /// <summary>
    /// Client side of one TCP connection to a mail server, optionally wrapped in TLS. UseSSL and
    /// hostName must be set before Connect, because Connect reads them.
    /// </summary>
    public class ClientConnection
    {
        /// <summary>
        /// Polling interval in milliseconds while Receive and ReadLineFromSocket wait for data.
        /// </summary>
        public static int NoBytesSleepTime = 30; // ms

        #region public properties

        public bool UseSSL { get; set; }

        public string SessionID
        {
            get
            {
                // The ID is taken from the socket hash code once and then cached. Before Connect
                // it stays empty.
                if (sessionID.Length == 0 && socket != null)
                {
                    sessionID = socket.GetHashCode().ToString();
                }

                return sessionID;
            }
        }

        public bool IsConnected
        {
            get
            {
                if (socket != null && socket.Connected == true)
                {
                    return true;
                }

                return false;
            }
        }
        
        /// <summary>
        /// With TLS this counts raw encrypted bytes waiting in the socket, not decrypted data.
        /// </summary>
        public bool Available
        {
            get
            {
                if (socket != null)
                {
                    if (socket.Connected == true && socket.Available > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public string hostName = "";

        #endregion

        #region private members
        private IPAddress localIP;
        private IPAddress remoteIP;
        private int remotePort;
        private int connectionId;
        private string sessionID = "";
        private Socket socket;
        private SslStream sslStream;

        #endregion

        public ClientConnection(string remoteIpStr, int remotePort)
        {
            remoteIP = IPAddress.Parse(remoteIpStr);
            this.remotePort = remotePort;
        }

        public ClientConnection(string localIpStr, string remoteIpStr, int remotePort)
        {
            localIP = IPAddress.Parse(localIpStr);
            remoteIP = IPAddress.Parse(remoteIpStr);
            this.remotePort = remotePort;
        }

        public bool Connect(int connectionId)
        {
            this.connectionId = connectionId;
            try
            {
                /*Connecting to remote endpont*/
                IPEndPoint remoteEp = new IPEndPoint(remoteIP, remotePort);

                /*Create the socket.*/
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Port 0 lets the system choose the local port, while the bind still fixes which
                // local address the connection leaves from.
                if (localIP != null)
                {
                    /*if there is localIP then bind socket to that local address*/
                    IPEndPoint localEp = new IPEndPoint(localIP, 0);
                    socket.Bind(localEp);    //bind the socket interface
                }
                socket.Connect(remoteEp);
                
				if (UseSSL)
				{
					sslStream = new SslStream(new NetworkStream(socket));
					// The server certificate is checked against hostName, so it must be the
					// server's name.
					sslStream.AuthenticateAsClient(hostName);
				}
            }
            catch (Exception e)
            {
                String s = e.Message;
                // A failed TLS handshake leaves no connection to go on with.
                if (socket != null && UseSSL)
                    socket.Close();
            }

            if (socket == null)
                return false; 

            return socket.Connected;
        }

        public void Send(string sendText)
        {
            SendLine(sendText);
        }

        public void SendLine(string line)
        {
			// Encoding.Default is the system ANSI code page. No line ending is added, so the
			// caller must include CRLF.
			byte[] bytes = Encoding.Default.GetBytes(line);
			if (UseSSL)
			{
				sslStream.Write(bytes);
			}
			else socket.Send(bytes);
        }

        public void Close()
        {
            if (socket != null)
            {
                if (this.IsConnected)
                {
                    // send a shutdown command? this would throw ill-timed exceptions
                    socket.Close();
                }
            }
        }

        /// <summary>
        /// Returns the number of bytes read, or -1 if nothing arrived within commandTimeOut
        /// milliseconds. With TLS, SslStream throws on timeout instead of returning -1.
        /// </summary>
        public int Receive(Byte[] buffer, int commandTimeOut)
        {
            int timeStamp = Environment.TickCount;

            if (UseSSL)
            {
                sslStream.ReadTimeout = commandTimeOut;
                return sslStream.Read(buffer, 0, buffer.Length);
            }
            else
            {
                // Polls Available every NoBytesSleepTime ms instead of blocking, so the timeout
                // can be checked between polls.
                while (true)
                {
                    if (socket.Available > 0)
                    {
                        return socket.Receive(buffer);
                    }
                    else
                    {
                        if (Environment.TickCount > timeStamp + commandTimeOut)
                            break;

                        Thread.Sleep(NoBytesSleepTime);
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns true once the data ends in CRLF and, without TLS, nothing more is waiting. On timeout it
        /// returns false, and line still holds whatever arrived.
        /// </summary>
        public bool ReadLineFromSocket(int commandTimeOut, out string line)
        {
            MemoryStream receiveData = null;
            byte[] receiveBytes = null;
            byte[] bufSentence = new byte[2];
            string checkLineEnd;
            int timeStarted, bytesRead;
            bool lineFound = false;
            line = null;

            receiveData = new MemoryStream();
            timeStarted = Environment.TickCount;

            while(true)
            {
                // SslStream may hold decrypted data that the socket no longer shows, so it is read
                // with the timeout instead of waiting for the socket.
                if(UseSSL || socket.Available > 0)
                {
                    if (UseSSL)
                    {
                        receiveBytes = new Byte[8192];
                        sslStream.ReadTimeout = commandTimeOut;
                        try
                        {
                            bytesRead = sslStream.Read(receiveBytes, 0, 8192);
                        }
                        catch (IOException)
                        {
                            break;
                        }
                        // 0: the server closed the connection
                        if (bytesRead == 0)
                            break;
                    }
                    else
                    {
                        receiveBytes = new Byte[socket.Available];
                        bytesRead = socket.Receive(receiveBytes);
                    }

                    //Append the data to the receive buffer
                    receiveData.Seek(0, SeekOrigin.End);
                    receiveData.Write(receiveBytes, 0, bytesRead);
                    
                    // We need to check if there are more data on the way or if we have the whole reply
                    // This is done by checking if the last two bytes are <CR><LF> and that we have no data 
                    // left to read
                    if(receiveData.Length >= 2)
                    {
                      // Only the last two bytes are checked, so a CRLF in the middle of a
                      // multi-line reply does not end the read unless it is also the end of the
                      // data available so far.
                      receiveData.Position = receiveData.Length - 2;
                      receiveData.Read(bufSentence, 0, 2);
                      checkLineEnd = Encoding.Default.GetString(bufSentence);
                      if((UseSSL || socket.Available == 0)&&(checkLineEnd.IndexOf("\r\n")!=-1))
                      {
                        lineFound = true;
                        break;
                      }
                    }
                    // The timer restarts after each chunk, so commandTimeOut limits idle time
                    // between chunks, not the total time.
                    timeStarted = Environment.TickCount;
                }
                else
                {
                    //Check if we have timed out
                    if (Environment.TickCount > timeStarted + commandTimeOut)
                        break;

                    //We don't need too much CPU time either
                    Thread.Sleep(NoBytesSleepTime);
                }
            }

			// Decoded with the same ANSI code page that SendLine uses for encoding.
			line = Encoding.Default.GetString(receiveData.ToArray());
            return lineFound;
        }

        private void SendData(byte[] bytes)
        {
			if (UseSSL)
			{
				sslStream.Write(bytes);
			}
			else socket.Send(bytes);
        }
    }
}
