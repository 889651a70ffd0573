/*
 * Owns a ship's list of hitzones. It initialises each one with the ship and its list position as
 * index, and maps a struck capsule collider back to its hitzone by comparing references in list
 * order.
 */
namespace ELNOVIK.ExileSkies
{
	using System.Collections.Generic;
	using UnityEngine;

	[System.Serializable]
	[DisallowMultipleComponent]
	public class ESHitzoneController : MonoBehaviour
	{
		[System.NonSerialized]
		protected ESShip ship;

		[SerializeField]
		protected List<ESHitzone> hitzones = new List<ESHitzone>();
		//-------------------------------------------------------------------------
		public void Init(ESShip ship)
		{
			this.ship = ship;

			int hitzoneCount = this.hitzones.Count;
			for (int i = 0; i < hitzoneCount; ++i)
			{
				// The index is a byte, so a list longer than 256 entries wraps and entry 256 gets
				// index 0.
				this.hitzones[i].Init(ship, (byte)i);
			}
		}
		//-------------------------------------------------------------------------
		public ESHitzone GetHitzoneByCollider(CapsuleCollider collider)
		{
			int hitzoneCount = this.hitzones.Count;

			for (int i = 0; i < hitzoneCount; ++i)
			{
				if (this.hitzones[i].isHitzonesCollider(collider) == true)
				{
					return this.hitzones[i];
				}
			}

			// Reached when no hitzone built this collider. Callers receive null and must check for
			// it.
			Debug.LogWarning("Failed to find hitzone for collider " + collider.name);
			return null;
		}
		//-------------------------------------------------------------------------
		public ESShip Ship
		{
			get
			{
				return this.ship;
			}
		}
		//-------------------------------------------------------------------------
		public List<ESHitzone> Hitzones
		{
			get
			{
				return this.hitzones;
			}
		}
	}
}
