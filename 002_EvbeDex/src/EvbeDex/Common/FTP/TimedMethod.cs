/*
 * Runs an operation on a worker thread and blocks the caller until the worker calls Done or a
 * one-shot timer fires, using two manual-reset events that WaitAny watches. A subclass creates and
 * starts m_Thread, then StartTimer and Wait run on the calling thread. On timeout the worker is
 * aborted, and Done reports a TimedOut socket error without changing the state. Done is the single
 * completion point: it stops the timer, invokes any async callback, raises the state change and
 * records the exception that the Exception property later returns.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace EvbeDex.Common.FTP
{
    /// <summary>
    /// Base class for FTP operations that run on a worker thread and are aborted after a timeout.
    /// </summary>
    internal class TimedMethod : CommandResponseProtocol
    {
        private const int DoneHandle = 0;
        private const int TimeoutHandle = 1;

        protected System.Timers.Timer m_Timer;
        protected Thread m_Thread;
        protected Weldatia.Net.AsyncResult m_AsyncResult;
        protected int m_Timeout;
        internal Exception m_Exception;

        /// <summary>
        /// Index 0 is set by Done and index 1 by the timer. If both are set, WaitAny returns the
        /// lower index, so completion wins over timeout.
        /// </summary>
        private ManualResetEvent[] m_WaitHandles = new ManualResetEvent[] { new ManualResetEvent(false), new ManualResetEvent(false) };

        protected TimedMethod(Ftp ftp, int Timeout)
        {
            m_FtpClient = ftp;
            m_Timeout = Timeout;
            m_AsyncResult = null;
        }

        protected TimedMethod(Ftp ftp, int Timeout, Weldatia.Net.AsyncResult ar)
        {
            m_FtpClient = ftp;
            m_Timeout = Timeout;
            m_AsyncResult = ar;
        }

        internal virtual void Start()
        {
            StartTimer(m_Timeout);
            Wait();
        }

        protected void StartTimer(int Timeout)
        {
            if (Timeout > 0)
            {
                // Timeout is in seconds, so 30 becomes a 30000 ms one-shot interval. A value of
                // zero or less creates no timer, and Wait then blocks until Done runs.
                m_Timer = new System.Timers.Timer(Timeout * 1000);
                m_Timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimeout);
                m_Timer.AutoReset = false;
                m_Timer.Start();
                return;
            }
            m_Timer = null;
        }

        protected void RestartTimer()
        {
            if (m_Timer == null)
                return;
            // Stopping and starting again makes the countdown start over from the full interval.
            m_Timer.Stop();
            m_Timer.Start();
        }

        private void OnTimeout(object source, System.Timers.ElapsedEventArgs e)
        {
            m_WaitHandles[TimeoutHandle].Set();
        }

        protected void Wait()
        {
            int signaled = WaitHandle.WaitAny(m_WaitHandles);
            if (signaled == DoneHandle)
            {
                if (m_Timer != null)
                    m_Timer.Stop();
            }
            else if (signaled == TimeoutHandle)
            {
                m_Thread.Abort();
                Done(new SocketException((int)SocketError.TimedOut), m_FtpClient.State);
            }
        }

        public void Abort()
        {
            m_Thread.Abort();
        }

        public void Done(Exception e, Ftp.States state)
        {
            lock (this)
            {
                if (m_Timer != null)
                {
                    m_Timer.Stop();
                    m_Timer = null;
                }

                // The field is cleared under the lock, so the user callback runs at most once even
                // if both the worker and the timeout path call Done.
                if (m_AsyncResult != null)
                {
                    m_AsyncResult.AsyncException = e;
                    m_AsyncResult.UserCallback(m_AsyncResult);
                    m_AsyncResult = null;
                }

                m_FtpClient.FireStateChanged(state);
                m_Exception = e;
                m_WaitHandles[DoneHandle].Set();
            }
        }

        public Exception Exception
        {
            get { return m_Exception; }
        }

        public Weldatia.Net.AsyncResult AsyncResult
        {
            get { return m_AsyncResult; }
        }
    }
}
