namespace DRAVOLIN.Networking
{
	using System;
	using System.Collections.Generic;

	using DRAVOLIN.Memory;
	using DRAVOLIN.Reporter;

	/// <summary>
	/// COMMON public.<br/>
	/// Queues pending network messages.
	/// </summary>
	public sealed class KNPendingMessages
	{
		/// <summary>
		/// Every access is made under this lock.
		/// </summary>
		private readonly Queue<MemoryWorker> pendingWorkers = new Queue<MemoryWorker>();

		public KNPendingMessages()
		{ }

		/// <summary>
		/// Add a received network message to the queue.
		/// </summary>
		/// <param name="mw"></param>
		public void Add(MemoryWorker mw)
		{
			lock(this.pendingWorkers)
				this.pendingWorkers.Enqueue(mw);
		}

		/// <summary>
		/// Empty the queue in process.
		/// </summary>
		public void Clear()
		{
			// Each dequeued worker is freed before the queue is emptied, so queued workers go back
			// to their pool.
			lock (this.pendingWorkers)
			{
				int iMax = pendingWorkers.Count - 1;
				for (int iLoop = iMax; iLoop >= 0; iLoop--)
				{
					MemoryWorker mwP = pendingWorkers.Dequeue();
					mwP.Free(false);
				}
				this.pendingWorkers.Clear();
			}
		}

		/// <summary>
		/// DEQUEUE<br/>
		/// Request the packet to act on.
		/// </summary>
		/// <param name="processor"></param>
		/// <returns>FALSE if no data in the queue.</returns>
		public bool Get(Action<MemoryWorker> processor)
		{
			lock (this.pendingWorkers)
			{
				MemoryWorker mw = null;
				try
				{
					if (this.pendingWorkers.Count > 0)
					{
						mw = this.pendingWorkers.Dequeue();

						// A null entry ends the call with false without processing anything else.
						if (mw == null)
							return false;
						
						processor(mw);
						// The worker is freed right after processor returns, so processor must not
						// keep a reference to it.
						mw.Free(false);
					}
					else return false;
				}
				catch (Exception E)
				{
					string assembledException = "[NNPending] Get() - Exception " + E;
					// Logs the first five bytes of the failing message and frees its worker. The
					// call then returns false.
					if (mw != null)
						assembledException += "\nBytes # " + 
							mw.Buffer[0] + " " +
							mw.Buffer[1] + " " +
							mw.Buffer[2] + " " +
							mw.Buffer[3] + " " +
							mw.Buffer[4];
					Verbose.UError(assembledException);
					if (mw != null)
						mw.Free(false);
					return false;
				}
			}
			// True while items remain, so a caller can loop until false.
			return this.pendingWorkers.Count != 0;
		}
	}
}
