/*
 * Sends the POP3 RSET command on a background thread under a timeout and reports the outcome
 * through Done. Start launches Execute, arms the timer and then calls Wait. Execute sends the
 * command, reads the reply and passes any failure to Done along with the state the client should
 * end in.
 */
using System;
using System.Net.Sockets;

namespace Weldatia.Net
{
	internal class CancelDeletesMethod : TimedMethod
	{
        private int m_Timeout;
        
        /// <summary>
        /// The base constructor gets no timeout here, so the value is kept in m_Timeout for
        /// StartTimer.
        /// </summary>
        public CancelDeletesMethod(Pop3 pop, int Timeout)
            : base(pop, (AsyncResult)null) { m_Timeout = Timeout; }

        public CancelDeletesMethod(Pop3 pop, int Timeout, AsyncResult ar)
            : base(pop, ar) { m_Timeout = Timeout; }
        /// <summary>
        /// Starts the logic thread
        /// </summary>
        internal override void Start()
        {
            m_Thread = new System.Threading.Thread(
                new System.Threading.ThreadStart(Execute));
            m_Thread.IsBackground = true;
            m_Thread.Start();
            StartTimer(m_Timeout);
            Wait();
        }

        private void Execute()
        {
            try
            {
                string response = null;
                bool success = false;

                m_Pop.FireStateChanged(Pop3.States.CancelingDeletes);
                SendCommand("RSET\r\n");
                response = ReadResponse(ref success);
                if (!success)
                {
                    // A negative reply becomes a ProtocolException carrying the server's text, but
                    // the session stays Connected.
                    Done(new ProtocolException(response, 0), Pop3.States.Connected);
                    return;

                }
                    
                Done(null, Pop3.States.Connected);
            }
            catch (SocketException r)
            {
                // Errors showing the link is gone end in state 0 rather than Connected, while any
                // other socket error keeps Connected.
                switch (r.ErrorCode)
                {
                    // Sockets exceptions that indicate we were not connected
                    case (int)SocketError.NetworkDown:
                    case (int)SocketError.NetworkReset:
                    case (int)SocketError.ConnectionAborted:
                    case (int)SocketError.ConnectionReset:
                    case (int)SocketError.NotConnected:
                        Done(r, 0);
                        break;
                    default:
                        Done(r, Pop3.States.Connected);
                        break;
                }
            }
            catch (Exception t2)
            {
                Done(t2, Pop3.States.Connected);
            }
        }
	}
}
