/*
 * Serializable pairing of a GameObject reference with a float distance.
 */
using System;
using UnityEngine;

namespace DRAVOLIN.Networking {
	[Serializable]
	public sealed class KKLODStruct {
		[SerializeField]
		public GameObject	gObject		= null;
		[SerializeField]
		public float		distance	=  0f;
	}
}
