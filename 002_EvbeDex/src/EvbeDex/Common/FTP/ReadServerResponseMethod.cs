/*
 * Reads the FTP server's reply on a background thread under a timeout and stores the parsed lines
 * in m_ResponseStrings. Start launches Run, which announces the ReadingServerResponse state, calls
 * ReadResponse and reports through Done. The client goes back to Connected whether the read
 * succeeds or throws.
 */
using System;
using System.Threading;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
    internal class ReadServerResponseMethod : TimedMethod
    {
        internal Array m_ResponseStrings = null;

        public ReadServerResponseMethod(Ftp ftp, int timeout)
            : base(ftp, timeout) {}
        public ReadServerResponseMethod(Ftp ftp, int timeout, AsyncResult ar)
            : base(ftp, timeout, ar) { }

        /// <summary>
        /// Starts the logic thread
        /// </summary>
        internal override void Start()
        {
            m_Thread = new Thread(new ThreadStart(Run));
            m_Thread.IsBackground = true;
            m_Thread.Start();
            base.Start();
        }


        public void Run()
        {
            m_FtpClient.FireStateChanged(Ftp.States.ReadingServerResponse);
            try
            {
                int EOS = 0;
                string ConnectionError = "";
                
                // The error text and end-of-stream values that ReadResponse fills in through ref
                // are not used after this call.
                m_ResponseStrings = ReadResponse(ref ConnectionError, ref EOS);
            }
            catch (Exception e)
            {
                base.Done(e, Ftp.States.Connected);
                return;
            }
            Done(null, Ftp.States.Connected);
            
        }
    }
}
