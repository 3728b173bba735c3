/*
 * Asks the FTP server for its working directory on a background thread and keeps the quoted path
 * from the reply. Start launches Run, which raises the state change, sends PWD and reads one
 * reply. Run ends every path by calling Done, with an exception or null and the state to return
 * to.
 */
using System;
using System.Net.Sockets;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
    internal class GetCurrentDirectoryMethod : TimedMethod
    {
        /// <summary>
        /// Holds the path parsed from the PWD reply; stays null if the reply is rejected or an
        /// exception is caught.
        /// </summary>
        internal string m_Directory;

        #region Constructor
        public GetCurrentDirectoryMethod(Ftp ftp, int timeout) : base(ftp, timeout) 
        {
            m_Directory = null;
        }

        public GetCurrentDirectoryMethod(Ftp ftp, int timeout, AsyncResult ar)
            : base(ftp, timeout, ar)
        {
            m_Directory = null;
        }
        #endregion

        #region Methods
        internal override void Start()
        {
            m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            // A background thread does not keep the process alive, and Run is already running when
            // base.Start is called.
            m_Thread.IsBackground = true;
            m_Thread.Start();
            base.Start();
        }

        public void Run() {           
            try
            {
                int respCode = 0;
                string respMsg = "";

                m_FtpClient.FireStateChanged(Ftp.States.GettingCurrentDirectory);
                SendCommand("PWD\r\n");
                ReadResponse(ref respMsg, ref respCode);
                // Any reply code outside 200 to 299 counts as failure, and the client goes back to
                // Connected.
                if (respCode < 200 || respCode > 299)
                {
                    Done(new ProtocolException(respMsg, respCode), Ftp.States.Connected);
                    return;
                }

                // The path is the text between the first two double quotes: for a message like 257
                // "/pub" is current directory, index1 is 4, index2 is 9 and Substring(5, 4) gives
                // /pub.
                int index1 = respMsg.IndexOf('"', 0);
                int index2 = respMsg.IndexOf('"', index1 + 1);
                m_Directory = respMsg.Substring(index1 + 1, index2 - index1 - 1);


                Done(null, Ftp.States.Connected);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // These socket errors mean the link is gone, so the client goes to NotConnected;
                // any other socket error leaves it Connected.
                switch (ex.ErrorCode)
                {
                    case (int)SocketError.NetworkDown:
                    case (int)SocketError.NetworkReset:
                    case (int)SocketError.ConnectionAborted:
                    case (int)SocketError.ConnectionReset:
                    case (int)SocketError.NotConnected:
                        Done(ex, Ftp.States.NotConnected);
                        break;
                    default:
                        Done(ex, Ftp.States.Connected);
                        break;
                }
            }
            catch (Exception ex)
            {
                Done(ex, Ftp.States.Connected);
            }
        }
        #endregion
    }
}
