/*
 * Renames a file on the FTP server on a background thread by sending RNFR and then RNTO. Start
 * launches Run, which raises the RenamingFile state change and checks each reply code before
 * sending the next command. Run ends every path by calling Done, with null or an exception and the
 * state to return to. A lost connection leads to NotConnected and other failures to Connected.
 */
using System;
using System.Net.Sockets;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
    internal class RenameMethod : TimedMethod
    {
        #region Variables
        /// <summary>
        /// These names go unchanged into the command lines, after RNFR and RNTO.
        /// </summary>
        private string m_FromName;
        private string m_ToName;
        #endregion

        #region Constructor
        public RenameMethod(Ftp ftp, string from, string to, int timeout)
            :base(ftp, timeout)
        {
            m_FromName = from;
            m_ToName = to;
        }
        public RenameMethod(Ftp ftp, string from, string to, int timeout, AsyncResult ar): base(ftp, timeout, ar)
        {
            m_FromName = from;
            m_ToName = to;
        }
        #endregion

        #region Methods
        internal override void Start()
		{
			// The rename runs on its own background thread, which is started before base.Start.
			m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
			m_Thread.IsBackground = true;
			m_Thread.Start();
			base.Start();
		}
        internal void Run()
        {
            int respCode = 0;
            string respMsg = null;

            try
            {
                m_FtpClient.FireStateChanged(Ftp.States.RenamingFile);
                SendCommand("RNFR " + m_FromName + "\r\n");
                ReadResponse(ref respMsg, ref respCode);
                // RNFR passes on any 2xx code or on 350, the reply that asks for more information,
                // which here is the RNTO that follows. Any other code, such as 550, ends the
                // operation before RNTO is sent.
                if (respCode < 200 || respCode > 299)
                    if (respCode != 350)
                    {
                        Done(new ProtocolException(respMsg, respCode), Ftp.States.Connected);
                        return;
                    }

                // RNTO must come right after an accepted RNFR, and only a 2xx reply counts as a
                // finished rename.
                SendCommand("RNTO " + m_ToName + "\r\n");
                ReadResponse(ref respMsg, ref respCode);
                if (respCode < 200 || respCode > 299)
                {
                    Done(new ProtocolException(respMsg, respCode), Ftp.States.Connected);
                    return;
                }

                Done(null, Ftp.States.Connected);            
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Network-down, reset, aborted and not-connected errors mean the link is lost, so
                // the state goes to NotConnected; any other socket error keeps it Connected.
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
                // Any other exception, such as a parse or I/O error, is passed to Done, and the
                // client stays Connected.
                Done(ex, Ftp.States.Connected);
            }
        }
        #endregion
    }
}
