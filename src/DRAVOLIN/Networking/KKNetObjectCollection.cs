using UnityEngine;
using System.Collections.Generic;

namespace DRAVOLIN.Networking {
	public enum NET_OBJECT_TYPE : int {
		UNKNOWN		= 0,
		IGNORED		= 1,
		STATIC		= 2,
		PASSIVE		= 3,
		DYNAMIC		= 4,
	}

	/// <summary>
	/// An access collection that contains all prefabs assets 
	/// It is used by Net Suite to access the Network ID through a static list
	/// </summary>
	public sealed class KKNetObjectCollection : MonoBehaviour {
		/// <summary>
		/// Array containing all Network Objects to be spawned in-game
		/// </summary>
		[SerializeField]
		private List<KKNetObjectCollectionEntry>			objectsCollection = new List<KKNetObjectCollectionEntry>(6);

		public List<KKNetObjectCollectionEntry>	ObjectsCollection { get { return objectsCollection;  } }
	}

	/// <summary>
	/// Struct that contain a Collection entry
	/// </summary>
	[System.Serializable]
	public sealed class KKNetObjectCollectionEntry {
		[SerializeField]
		private KKNetObject netObject;

		public KKNetObject	NetObject	{ get { return netObject; } }
		/// <summary>
		/// A missing netObject yields null name, asset id 0 and UNKNOWN type rather than throwing.
		/// </summary>
		public string		objectName	{ get { return netObject == null ? null	: netObject.name;			} }
		public ushort		assetId		{ get { return netObject == null ? (ushort)0	: netObject.AssetId;		} }
		public NET_OBJECT_TYPE	type	{ get { return netObject == null ? NET_OBJECT_TYPE.UNKNOWN : netObject.ObjectType; } }
	};
}
