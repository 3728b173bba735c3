    /*
     * Limits concurrently running threads to a fixed number of slots. A slot is free when it is
     * empty or its thread has finished. freeThreads is a stack of free slot indexes whose top is
     * freeThreadIndex. The stack is rebuilt by scanning every slot only when it runs empty or when
     * ThreadsInUse is read. Add pops a slot and starts a new thread there, or returns null when no
     * slot is free; work is never queued.
     */
    using System.Threading;
    using System.Text;

namespace EvbeDex.Common
{
    public class ThreadPool
    {
        private object lockObj = new object();
		private int threadPoolSize;
		private Thread[] threadPool;
		private int[] freeThreads;
		/// <summary>
		/// Top of the free-slot stack; -1 means the stack is empty, which does not by itself mean
		/// every thread is busy.
		/// </summary>
		private int freeThreadIndex;

		public bool IsFull
		{
			get
			{
				if(freeThreadIndex == -1)
				{
					CalculateFreeThreads();
				}
				return freeThreadIndex == -1;
			}
		}

		/// <summary>
		/// Number of threads currently busy
		/// </summary>
		public int ThreadsInUse
		{
			get
			{
                CalculateFreeThreads();
				// For example, 4 slots with 1 free give freeThreadIndex 0, so 4 - 1 = 3 are in
				// use.
				return threadPoolSize-(freeThreadIndex+1);
			}
		}

		public ThreadPool(int threadPoolSize)
		{
			this.threadPoolSize = threadPoolSize;
			threadPool = new Thread[threadPoolSize];
			freeThreads = new int[threadPoolSize];
			for(int counter = 0; counter < freeThreads.Length; counter++)
			{
				freeThreads[counter] = counter;
			}
			freeThreadIndex = freeThreads.Length-1;
		}

		public string Dump()
		{
			StringBuilder returnValue = new StringBuilder();
			for(int counter = 0; counter < threadPool.Length; counter++)
			{
				if(threadPool[counter]== null || !threadPool[counter].IsAlive)
				{
					returnValue.AppendFormat("threadPool[{0}] is Free\r\n", counter);
				}
				else
				{
					returnValue.AppendFormat("threadPool[{0}] is Taken\r\n", counter);
				}
			}
			
			returnValue.AppendFormat("\r\n\r\nFree Threads List\r\n");
			for(int counter = freeThreadIndex; counter >= 0; counter--)
			{
				returnValue.AppendFormat("threadPool[{0}]\r\n", freeThreads[counter]);
			}
			
			return returnValue.ToString();
		}


		public Thread Add(ThreadStart threadStart)
		{
			// The slot is taken, filled and started under the lock, so no rescan sees it free meanwhile.
			lock (lockObj)
			{
				int freeThread = GetFreeThreadIndex();
				if(freeThread < 0 || freeThread >= threadPool.Length)
				{
					return null;
				}
				threadPool[freeThread] = new Thread(threadStart);
				threadPool[freeThread].Priority = ThreadPriority.Normal;
				threadPool[freeThread].Name = "ThreadPool_" + threadPool[freeThread].Name;
				threadPool[freeThread].Start();
				return threadPool[freeThread];
			}
		}
		
		private int GetFreeThreadIndex()
		{
			// Rescanning happens only once the stack is exhausted, so slots freed by finished
			// threads are picked up lazily.
			if(freeThreadIndex < 0)
			{
				CalculateFreeThreads();
			}
            lock (lockObj)
            {
                if (freeThreadIndex < 0)
                    return -1;
                return freeThreads[freeThreadIndex--];
            }
		}
	
		private void CalculateFreeThreads()
		{
            lock (lockObj)
            {
                freeThreadIndex = -1;
                for (int counter = 0; counter < threadPool.Length; counter++)
                {
                    if (threadPool[counter] == null || !threadPool[counter].IsAlive)
                    {
                        // Slots are pushed in ascending order, so the highest free index is handed
                        // out first.
                        freeThreads[++freeThreadIndex] = counter;
                    }
                }
            }
		}
	}
}
