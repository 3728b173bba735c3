namespace Weldatia.Net
{
	using System;
	using System.Threading;

	/// <summary>
	/// The IAsyncResult of a Begin call: a method's Done sets AsyncException and calls
	/// UserCallback with this result, which completes it and calls the caller's callback.
	/// </summary>
	public class AsyncResult : IAsyncResult
	{
		private readonly ManualResetEvent m_Done = new ManualResetEvent(false);
		private readonly AsyncCallback m_Callback;
		private readonly object m_State;
		private bool m_Completed;

		/// <summary>The method's exception, or null when it succeeded</summary>
		public Exception AsyncException;

		public AsyncResult(AsyncCallback callback, object state)
		{
			m_Callback = callback;
			m_State = state;
		}

		public void UserCallback(IAsyncResult ar)
		{
			m_Completed = true;
			m_Done.Set();
			if (m_Callback != null)
				m_Callback(ar);
		}

		public object AsyncState { get { return m_State; } }
		public WaitHandle AsyncWaitHandle { get { return m_Done; } }
		public bool CompletedSynchronously { get { return false; } }
		public bool IsCompleted { get { return m_Completed; } }
	}
}
