/*
 * Pooled, reusable buffer for one network event: payload values go in after a three-byte header
 * holding a tag and a ushort payload length. An event moves from VACANT to RESERVED through
 * TryToReserve. It becomes PENDING through TagAndSeal, or through Tag followed by Seal. Free
 * returns it to VACANT, as does ImprintAndFree, which first copies the whole event into another
 * MemoryWorker.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;

namespace DRAVOLIN.Networking {
	public enum NETEVENT_STATE: int {
		VACANT		,
		RESERVED	,
		PENDING		,
	};

	public sealed class KKNetEvent {
		private			NETEVENT_STATE			state;
		private readonly KKNetEventsManager		manager;
		private readonly MemoryWorker			worker;

		/// <summary>
		/// Keyed by exact runtime type, so Add rejects anything else, such as a long, a bool or a
		/// boxed enum.
		/// </summary>
		private readonly Dictionary<Type, Action<object>> permittedEventWrites = new Dictionary<Type, Action<object>>();

		public KKNetEvent(KKNetEventsManager manager , int bufferSize = 32767) {
			this.manager		= manager;
			worker				= new MemoryWorker(bufferSize);

			// Payload writing starts past the header, which is filled in only at tagging time.
			worker.SetSeek		(3);

			// HEAD						0
			// UPD_LENGTH				1-2

			permittedEventWrites.Add(typeof(byte)	, (d) => { worker.Write((byte)	d);}); 
			permittedEventWrites.Add(typeof(short)	, (d) => { worker.Write((short)	d);});
			permittedEventWrites.Add(typeof(ushort) , (d) => { worker.Write((ushort)d);});
			permittedEventWrites.Add(typeof(int)	, (d) => { worker.Write((int)	d);});
			permittedEventWrites.Add(typeof(uint)	, (d) => { worker.Write((uint)	d);});
			permittedEventWrites.Add(typeof(float)	, (d) => { worker.Write((float)	d);});
			permittedEventWrites.Add(typeof(string) , (d) => { worker.Write((string)d);});
			permittedEventWrites.Add(typeof(Vector3), (d) => { worker.WriteVec3((Vector3)d);});
		}

		public NETEVENT_STATE	State	{ get { return state;	} }
		public KKNetEventsManager	Manager	{ get { return manager; } }
		public MemoryWorker	Worker { get { return worker; } }

		public bool TryToReserve(out KKNetEvent vacantEvent) {
			if ( state != NETEVENT_STATE.VACANT ) {
				vacantEvent = null;
				return false;
			}
			state = NETEVENT_STATE.RESERVED;
			vacantEvent = this;
			return true;
		}

		public void TagAndSeal(byte tag) {
			if ( state != NETEVENT_STATE.RESERVED ) {
				Debug.LogWarning("[NetSuite][NetEvent] TagAndSeal(" + tag +") state is not reserved! State: " + state);
				return;
			}
			// Payload length is everything written past the header; after Add(int) and Add(float)
			// the seek sits at 11, giving 8. The seek is rewound to write the header, then moved
			// forward again to the payload end.
			int updLength	= worker.Seek - 3;
			worker.SetSeek	(0);
			worker.Write	(tag);
			worker.Write	((ushort) updLength);
			worker.ForwardSeekBy (updLength);
			state			= NETEVENT_STATE.PENDING;
		}

		/// <summary>
		/// Writes the same header as TagAndSeal but leaves the state RESERVED; Seal must follow or
		/// PackEvents skips the event.
		/// </summary>
		public void Tag (byte tag) {
			if ( state != NETEVENT_STATE.RESERVED ) {
				Debug.LogWarning("[NetSuite][NetEvent] TagAndSeal(" + tag +") state is not reserved! State: " + state);
				return;
			}
			int updLength	= worker.Seek - 3;
			worker.SetSeek	(0);
			worker.Write	(tag);
			worker.Write	((ushort) updLength);
			worker.ForwardSeekBy (updLength);
		}

		public void Seal() {
			state = NETEVENT_STATE.PENDING;
		}

		public void ImprintAndFree(MemoryWorker mw) {
			mw.CopyToMain(worker.Buffer, 0 , worker.Seek);
			Free();
		}

		public void Free() {
			state = NETEVENT_STATE.VACANT;
			worker.SetSeek(3);
		}

		public void Add(object data) {
			Action<object> action;
			if (permittedEventWrites.TryGetValue(data.GetType() , out action)) {
				action.Invoke(data);
			} else {
				Verbose.UError("[KKNetEvent] Does not support writes for " + data.GetType());
			}
		}
	}
}
