/*
 * Downloads one file over FTP on a background thread, copying the data connection into a
 * destination stream supplied by the caller. Run works through fixed steps in order: it sets the
 * transfer type, optionally sends a restart offset and seeks the destination to it, opens the data
 * socket for the command, copies bytes until the server closes that socket, and then reads the
 * final reply. Run and ReadFile share the data socket through a field. Every path reports its
 * outcome through Done, along with the state the client should return to.
 */
using System;
using System.IO;
using System.Threading;
using Weldatia.Net.Sockets;

namespace EvbeDex.Common.FTP
{
    /// <summary>
    /// GetFileMethod Private FTP class for handling the GetFile async method.
    /// </summary>
    /// <internalonly/>
    class GetFileMethod : TimedMethod
    {
        private Stream m_DstStream;
        private string m_Command;
        private Weldatia.Net.Sockets.Socket m_DataSocket;
        private int m_RestartPosition;
        public GetFileMethod(Ftp ftp, string cmd, System.IO.Stream dststream, int timeout)
            : base(ftp, timeout)
        {
            m_DstStream = dststream;
            m_Command = cmd;
            m_RestartPosition = 0;
        }

        public GetFileMethod(Ftp ftp, string cmd, System.IO.Stream dststream, int timeout, Weldatia.Net.AsyncResult ar)
            : base(ftp, timeout, ar)
        {
            m_DstStream = dststream;
            m_Command = cmd;
            m_RestartPosition = 0;
        }

        /// <summary>
        /// RestartPosition is the byte offset to resume from. The constructors without it use 0,
        /// which makes Run skip the restart step.
        /// </summary>
        public GetFileMethod(Ftp ftp, string cmd, Stream dststream, int RestartPosition, int timeout)
            : base(ftp, timeout)
        {
            m_DstStream = dststream;
            m_Command = cmd;
            m_RestartPosition = RestartPosition;
        }

        public GetFileMethod(Ftp ftp, string cmd, Stream dststream, int RestartPosition, int timeout, Weldatia.Net.AsyncResult ar)
            : base(ftp, timeout, ar)
        {
            m_DstStream = dststream;
            m_Command = cmd;
            m_RestartPosition = RestartPosition;
        }

        internal override void Start()
        {
            // Run executes on its own background thread, which does not keep the process alive.
            // base.Start is called only after that thread has been started.
            m_Thread = new Thread(new ThreadStart(this.Run));
            m_Thread.IsBackground = true;
            m_Thread.Start();
            base.Start();
        }

        public void Run()
        {
            // Every path that reaches the end of Run hands this Connected state to Done, the
            // success path included.
            Ftp.States prevstate = Ftp.States.Connected;
            m_FtpClient.FireStateChanged(Ftp.States.GettingFile);
            // The flag is cleared before the transfer starts, because it is checked after the copy
            // loop; a flag left set by an earlier transfer would otherwise make this one report an
            // abort.
            m_FtpClient.Aborting = false;

            try
            {
                TimedMethod tm = new SetTypeMethod(m_FtpClient, m_FtpClient.TransferType, m_Timeout);
                tm.Start();

                if (m_RestartPosition > 0)
                {
                    tm = new RestartMethod(m_FtpClient, m_RestartPosition, m_Timeout);
                    tm.Start();
                    // Resumed data is written from the same offset the server was told to restart
                    // at, so the destination must be seekable. For example, a restart at 4096
                    // writes the first received byte at position 4096.
                    m_DstStream.Seek(m_RestartPosition, SeekOrigin.Begin);
                }

                tm = new GetDataSocketMethod(m_FtpClient, m_Command, m_Timeout);
                tm.Start();
                // The socket is kept in a field because ReadFile receives from it.
                m_DataSocket = ((GetDataSocketMethod)tm).m_DataSocket;

                if (m_DataSocket == null)
                {
                    throw new Exception("Could not open data socket, do you have write permission");
                }

                m_FtpClient.FireStateChanged(Ftp.States.GettingFile);

                int code = 0;
                string reply = "";

                ReadFile();
                // The abort flag is checked only after the copy loop ends, so an abort is reported
                // as a 426 ProtocolException and the server's final reply is never read.
                if (m_FtpClient.Aborting)
                    throw new Weldatia.Net.ProtocolException("Transfer aborted", 426);
                ReadResponse(ref reply, ref code);

                // Only a 2xx final reply counts as success. A 226 passes, while a 550 ends the
                // method with a ProtocolException and the Connected state.
                if (code < 200 || code > 299)
                {
                    Done(new Weldatia.Net.ProtocolException(reply, code), Ftp.States.Connected);
                    return;
                }
            }
            catch (System.Net.Sockets.SocketException exception)
            {
                // Errors meaning the connection is gone leave the client NotConnected. Any other
                // socket error is kept and reported below with the Connected state.
                switch (exception.ErrorCode)
                {
                    // Connection reset 
                    case (int)System.Net.Sockets.SocketError.NetworkDown:
                    case (int)System.Net.Sockets.SocketError.NetworkReset:
                    case (int)System.Net.Sockets.SocketError.ConnectionAborted:
                    case (int)System.Net.Sockets.SocketError.ConnectionReset:
                    case (int)System.Net.Sockets.SocketError.NotConnected:
                        Done(exception, Ftp.States.NotConnected);
                        return;
                    default:
                        m_Exception = exception;
                        break;
                }
            }
            catch (Exception exception)
            {
                m_Exception = exception;
            }

            Done(m_Exception, prevstate);
        }

        internal void ReadFile()
        {
            int n;
            int bytes = 0;
            byte[] buffer = new byte[8192];

            // Receive returning 0 means the server closed the data connection, which marks the end
            // of the file.
            while ((n = m_DataSocket.Receive(buffer, buffer.Length, System.Net.Sockets.SocketFlags.None)) > 0)
            {
                // Restarting the timer on each chunk counts the timeout from the last data
                // received rather than from the start of the download.
                base.RestartTimer();
                m_DstStream.Write(buffer, 0, n);
                // bytes counts only this transfer, not the restart offset. Resuming at 1000 and
                // receiving 500 bytes reports 500.
                bytes += n;
                m_FtpClient.FireProgress(bytes);
            }
            m_DstStream.Flush();
            // The stream is flushed and the data socket closed before Run goes on to read the
            // server's final reply.
            m_DataSocket.Close();
        }
    }
    // internal class GetFileMethod
}
