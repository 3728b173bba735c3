/*
 * Sends one command on the FTP control connection from a background thread while the calling
 * thread waits in the inherited Start, which arms the timeout and blocks until Done runs or the
 * timer fires. Socket errors that mean the link is gone report the NotConnected state; every other
 * outcome, including success, reports Connected.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace EvbeDex.Common.FTP
{
    /// <summary>
    /// Sends a single command over the FTP control connection.
    /// </summary>
    internal class SendFtpCommandMethod : TimedMethod
    {
        private string m_Command;

        public SendFtpCommandMethod(Ftp ftp, string cmd, int timeout) : base(ftp, timeout)
        {
            m_Command = cmd;
        }

        public SendFtpCommandMethod(Ftp ftp, string cmd, int timeout, Weldatia.Net.AsyncResult ar) : base(ftp, timeout, ar)
        {
            m_Command = cmd;
        }

        internal override void Start()
        {
            m_Thread = new Thread(new ThreadStart(Run));
            m_Thread.IsBackground = true;
            m_Thread.Start();
            // The worker is started before the timer and the wait. If it finishes first, the done
            // event stays set and Wait returns at once.
            base.Start();
        }

        public void Run()
        {
            try
            {
                // A terminating CRLF is added only when it is missing, so "NOOP" and "NOOP\r\n"
                // send the same bytes. A command shorter than two characters makes Substring
                // throw, and the general catch below reports that as an error.
                if (m_Command.Substring(m_Command.Length - 2) != "\r\n")
                    SendCommand(m_Command + "\r\n");
                else
                    SendCommand(m_Command);
            }
            catch (SocketException se)
            {
                switch (se.ErrorCode)
                {
                    case (int)SocketError.NetworkDown:
                    case (int)SocketError.NetworkReset:
                    case (int)SocketError.ConnectionAborted:
                    case (int)SocketError.ConnectionReset:
                    case (int)SocketError.NotConnected:
                        Done(se, Ftp.States.NotConnected);
                        break;
                    default:
                        Done(se, Ftp.States.Connected);
                        break;
                }
                return;
            }
            catch (Exception e)
            {
                Done(e, Ftp.States.Connected);
                return;
            }
            Done(null, Ftp.States.Connected);
        }
    }
}
