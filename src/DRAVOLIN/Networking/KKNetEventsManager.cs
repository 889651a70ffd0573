/*
 * Fixed pool of events, all allocated up front with their own buffers; GetVacant reserves one, and
 * PackEvents drains every pending one into a shared worker.
 */
using UnityEngine;
using DRAVOLIN.Memory;

namespace DRAVOLIN.Networking {
	public sealed class KKNetEventsManager {
		private readonly KKNetEvent[] pool = null;
		private readonly int lastPoolIndex;

		public KKNetEventsManager(int capacity = 1000 , int bufferSize = 32767) {
			pool			= new KKNetEvent[capacity];
			lastPoolIndex	= capacity - 1;

			for (int i = 0; i < capacity; i++) {
				pool[i]		= new KKNetEvent(this , bufferSize);
			}
		}

		public KKNetEvent GetVacant() {
			// Scans from the top of the pool and returns null once every event is reserved or
			// pending.
			for (int i = lastPoolIndex; i >= 0; i--) {
				KKNetEvent evt;
				if ( pool[i].TryToReserve(out evt) ) {
					return evt;
				}
			}
			Debug.LogWarning("[NetSuite][KKNetEventsManager] GetVacant() - Failed to get vacant event!");
			return null;
		}

		/// <summary>
		/// Packs the whole event pool to buffer
		/// </summary>
		public int PackEvents(MemoryWorker worker) {
			int		headSeek	= worker.Seek;
			ushort	eventsCount	= 0;

			// Skips two bytes for the event count, which is back-filled once the pending events
			// have been copied and freed.
			worker.ForwardSeekBy (2);
			for (int i = lastPoolIndex; i >= 0; i--) {
				if ( pool[i].State == NETEVENT_STATE.PENDING ) {
					pool[i].ImprintAndFree(worker);
					eventsCount++;
				}
			}
			int		pSeek	= worker.Seek;
			worker.SetSeek	(headSeek);
			worker.Write	(eventsCount);
			worker.SetSeek	(pSeek);
			
			return eventsCount;
		}
	}
}
