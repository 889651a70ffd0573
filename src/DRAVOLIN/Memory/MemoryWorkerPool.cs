using System;
using System.Collections.Generic;

using DRAVOLIN.Reporter;

namespace DRAVOLIN.Memory {
	public sealed class MemoryWorkerPool {
		/// <summary>
		/// Pool definition to hold MemoryWorker instances.
		/// 
		/// NOTE: Since memory worker under _hood loads on heap,
		/// we are using list type of collection to hold 10 instances.
		/// With this definition, poolSize holds capacity - 1.
		/// </summary>
		private readonly List<MemoryWorker> pool;
		private readonly Int32 workerBufferSize;

		/// <summary>
		/// Holds the highest valid index, which is the worker count minus one, not the count
		/// itself.
		/// </summary>
		private volatile Int32 poolSize = 0;

		public MemoryWorkerPool (Int32 poolCapacity = 10, Int32 workerBufferSize = MemoryWorker.DEFAULT_BUFFER_SIZE) {
			if (poolCapacity <= 0) {
				throw new ArgumentException("MWPE0001");
			}
			if (workerBufferSize <= 0) {
				throw new ArgumentException("MWPE0002");
			}
			if (workerBufferSize > MemoryWorker.MAX_ALLOWED_BUFFER_SIZE) {
				throw new ArgumentException("MWPE0003");
			}

			this.workerBufferSize = workerBufferSize;
			// poolSize is the last index, so the loop below creates exactly poolCapacity workers.
			// A capacity of 1 gives one worker at index 0.
			poolSize = poolCapacity - 1;
			try {
				pool = new List<MemoryWorker> (poolCapacity);
				for (Int32 i = poolSize; i >= 0; i--) {
					pool.Add (new MemoryWorker (workerBufferSize));
				}
			}
			catch (Exception e) {
				// Construction fails as a whole: any worker that cannot allocate aborts the pool,
				// with MWPE0004 followed by the inner error text.
				throw new Exception ("MWPE0004" + e);
			}
		}


		~MemoryWorkerPool () {
			pool.Clear ();
		}

		/// <summary>
		/// Gets the vacant memory worker reference.
		/// </summary>
		/// <returns>The vacant worker.</returns>
		public MemoryWorker GetVacantWorker () {
			MemoryWorker worker = null;
			// Scans from the last index down to 0, so the most recently added workers are tried
			// first.
			for (Int32 i = poolSize; i >= 0; i--) {
				if (pool [i].TryToReserve (ref worker) == true) {
					return worker;
				}
			}

			// If we reach here, it means that all workers in pool has been registered within another session.
			// Than, we need to extend pool by one more more member.
			Verbose.UWarning ("worker pool is extending to " + (poolSize + 1));
			// Growth is by one worker per call that finds none vacant. The worker is added before
			// poolSize is incremented, so poolSize is never an index past the end of the list.
			worker = new MemoryWorker (workerBufferSize);
			worker.TryToReserve (ref worker);
			pool.Add (worker);
			++poolSize;
			return worker;
		}
	}
}
