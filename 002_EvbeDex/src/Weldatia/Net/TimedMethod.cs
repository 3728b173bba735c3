/*
 * Runs a protocol step under a timeout by racing two manual reset events. Done sets the first
 * event and a one-shot timer sets the second. Wait blocks until either fires and turns a timeout
 * into a Done call carrying a TimedOut SocketException and the owner's current state. Done holds
 * the object lock, stops the timer, hands the exception to any async callback once, raises the
 * owner's state event, and stores the exception. RestartTimer gives the step a fresh full
 * interval.
 */
namespace Weldatia.Net
{
	using System;
	using System.Threading;
	using System.Net.Sockets;
	using System.Timers;

	/// <summary>
	/// TimedMethod 
	/// Base class for any method that uses the SendCommand & ReadResponse
	/// methods of CommandResponseProtocol.  Completion is signalled with a
	/// manual reset event, and for asynchronous calls also through the
	/// callback delegate.
	/// </summary>
	internal class TimedMethod : CommandResponseProtocol
	{
		protected System.Timers.Timer m_Timer;
		protected Thread m_Thread;
		protected AsyncResult m_AsyncResult;
		/// <summary>
		/// These are indices into m_WaitHandles, and WaitAny returns the index of the event that
		/// was set.
		/// </summary>
		private const int DoneHandle = 0;
		private const int TimeoutHandle = 1;
		private ManualResetEvent[] m_WaitHandles = { new ManualResetEvent(false),
													   new ManualResetEvent(false) };
		private Exception m_Exception;
		internal virtual void Start(){}

		protected TimedMethod( Smtp smtp ) : base( smtp )
		{
			m_AsyncResult = null;
		}
		protected TimedMethod( Smtp smtp, AsyncResult ar ) : base( smtp )
		{
			m_AsyncResult = ar;
		}
		protected TimedMethod( Pop3 pop ) : base( pop )
		{
			m_AsyncResult = null;
		}
		protected TimedMethod( Pop3 pop, AsyncResult ar ) : base( pop )
		{
			m_AsyncResult = ar;
		}

		protected void StartTimer( int Timeout )
		{
			if( Timeout > 0 )
			{
				// Timeout is in seconds, so 30 gives a 30000 ms one-shot timer. Zero or less means
				// no timer, so only Done can end Wait.
				m_Timer = new System.Timers.Timer( Timeout * 1000 );
				m_Timer.Elapsed += new ElapsedEventHandler( this.OnTimeout );
				m_Timer.AutoReset = false;
				m_Timer.Start();
			}
			else
			{
				m_Timer = null;
			}
		}

		protected void RestartTimer()
		{
			// Under the lock Done holds, so a timer Done has just cleared is not used.
			lock(this)
			{
				if( m_Timer == null )
					return;
				m_Timer.Stop();
				// Stopping and then starting resets the countdown to the full interval.
				m_Timer.Start();
			}
		}

		private void OnTimeout( object source, ElapsedEventArgs e )
		{
			m_WaitHandles[TimeoutHandle].Set();
		}

		protected void Wait()
		{
			// When both events are already set, WaitAny returns the lower index, so completion
			// wins over timeout.
			int rc = WaitHandle.WaitAny(m_WaitHandles);
			switch( rc )
			{
				case DoneHandle:
				if( m_Timer != null )
				{
					m_Timer.Stop();
				}
				break;

				case TimeoutHandle:
				if( m_Smtp != null )
					this.Done(new SocketException((int)SocketError.TimedOut), (int)m_Smtp.State );
				else
					this.Done(new SocketException((int)SocketError.TimedOut), (int)m_Pop.State );
				break;
			}
		}


		public void Done( Exception e, int state )
		{
			lock(this)
			{
				if( m_Timer != null )
				{
					m_Timer.Stop();
					m_Timer = null;
				}
				// The callback runs under the lock. Clearing m_AsyncResult stops a later Done from
				// calling it again.
				if( m_AsyncResult != null )
				{
					m_AsyncResult.AsyncException = e;
					m_AsyncResult.UserCallback( m_AsyncResult );
					m_AsyncResult = null;
				}
				if( m_Smtp != null )
					m_Smtp.FireStateChanged( (Smtp.States)state );
				else
					m_Pop.FireStateChanged( (Pop3.States)state );

				// The exception is stored before the event is set, so a thread released from Wait
				// can read it through Exception.
				m_Exception = e;
				m_WaitHandles[DoneHandle].Set();
			}
		}

		public void Done( Exception e, Smtp.States state )
		{
			Done( e, (int)state );
		}

		public void Done( Exception e, Pop3.States state )
		{
			Done( e, (int)state );
		}

		public Exception Exception
		{
			get {return m_Exception;}
		}

		public AsyncResult AsyncResult
		{
			get {return m_AsyncResult;}
		}
	}
}
