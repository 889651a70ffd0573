/*
 * Registry of owners keyed by id, handling bulk serialization with a ushort count prefix,
 * incremental sync of owners whose stats changed, and sorting by score. It also holds a reference
 * to an object manager for callers to fetch.
 */
using System.Collections.Generic;
using UnityEngine;

using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;

namespace DRAVOLIN.Networking {
	/// <summary>
	/// Manager that holds the all owners
	/// </summary>
	public sealed class KKOwnerManager {
		readonly Dictionary<int, KKOwner>		owners			= new Dictionary<int, KKOwner>(50);

		[System.NonSerialized]
		KKNetObjectManager						objectManager;

		public KKOwnerManager() {
		
		}

		public void Clear() {
			owners.Clear();
		}

		public void SetObjectManager (KKNetObjectManager objectManager) {
			this.objectManager = objectManager;
		}

		public void AddOwnerToList(KKOwner owner) {
			// A duplicate id is logged and the existing owner kept.
			if ( owners.ContainsKey( owner.Id ) ) {
				Verbose.UError("[KKOwnerManager] AddOwner(" + owner.Id+ ", " + owner.Name + ") - id already exists in the list");
				return;
			}
			owners.Add(owner.Id , owner);
		}

		public int GetOwnerCount() {
			return owners.Count;
		}

		public KKOwner GetOwnerById(int ownerId) {
			KKOwner owner;
			if ( owners.TryGetValue( ownerId , out owner )) {
				return owner;
			} else {
				Verbose.UWarning("[KKOwnerManager] GetOwnerById(" + ownerId + ") Failed to find owner!");
				return null;
			}
		}

		/// <summary>
		/// Less noisy function, used to obtain an owner, does not log if not found!
		/// </summary>
		public KKOwner GetOwnerByIdPassive(int ownerId) {
			KKOwner owner;
			if ( owners.TryGetValue( ownerId , out owner )) {
				return owner;
			}
			else {
				return null;
			}
		}

		public bool RemoveOwner(KKOwner ownerToRemove) {
			int		ownerId	= ownerToRemove.Id;
			// The AI flag is read only for the log message.
			bool	ai		= ownerToRemove.IsAi;

			KKOwner owner;
			if (owners.TryGetValue(ownerId , out owner)) {
				owners.Remove(ownerId);
				return true;
			} else {
				Verbose.UError("[KKOwnerManager] RemoveOwner( " + ownerToRemove.Id + " / " + ai + " ) does not exists in the list");
				return false;
			}
		}

		/// <summary>
		/// Sorts ascending, lowest score first: scores 5, 20, 12 come out 5, 12, 20.
		/// </summary>
		public void SortOwnersByScore(out List<KeyValuePair<int,KKOwner>> sortList) {
			sortList = new List<KeyValuePair<int, KKOwner>>(owners);
			sortList.Sort((firstPair,nextPair) => {
				return firstPair.Value.Score.CompareTo(nextPair.Value.Score);
			});
		}

		public KKNetObjectManager ObjectManager { get { return objectManager;} }

		public void PackAll(MemoryWorker worker) {
			int count = owners.Count;
			// The count is cast to ushort, matching the read in UnpackAll.
			worker.Write((ushort)count);
			foreach (KeyValuePair<int, KKOwner> pair in owners) {
				KKOwner player = pair.Value;
				player.Pack(worker);
			}
		}

		public void UnpackAll(MemoryWorker worker) {
			// Uses Dictionary.Add, so an id already present throws ArgumentException; call Clear
			// first when reloading.
			ushort		count = worker.ReadUInt16	(  );
			for (int i = 0; i < count; i++) {
				KKOwner player						= new KKOwner(this , worker);
				owners.Add(player.Id , player);
			}
		}

		/// <summary>
		/// Must be called before TickAllModifiedOwners, since packing clears each owner's dirty
		/// flag and this count would then be 0.
		/// </summary>
		public ushort ModifiedOwnersCount() {
			ushort count		= 0;
			foreach (KeyValuePair<int, KKOwner> pair in owners) {
				if (pair.Value.AreStatsGotModified()) count++;
			}
			return count;
		}
		
		/// <summary>
		/// Appends each modified owner's id and stats to one event back to back, with no per-owner
		/// count or separator.
		/// </summary>
		public void TickAllModifiedOwners(KKNetEvent updEvent) {
			foreach (KeyValuePair<int, KKOwner> pair in owners) {
				if (pair.Value.AreStatsGotModified()) {
					pair.Value.PackUpdatedStats(updEvent);
				}
			}
		}

	}
}
