/*
 * Each hitzone is an Inspector-configured part of a ship. Init builds a CapsuleCollider on the
 * ship's GameObject from the stored center, direction, radius and height, records the list index
 * and refills HP. Hits go through ApplyDamage, which lowers the hitzone's own HP and passes a
 * multiplied amount on to the owning ESShip, so the ship's damage handler receives scaled values.
 * Position queries and damage forwarding both use the ship reference set in Init, so Init must run
 * first.
 */
namespace ELNOVIK.ExileSkies
{
	using UnityEngine;

	[System.Serializable]
	[DisallowMultipleComponent]
	public sealed class ESHitzone
	{
		[System.NonSerialized]
		private bool isDestroyed;
		[System.NonSerialized]
		private byte index;
		[System.NonSerialized]
		private ESShip ship;

		[SerializeField]
		private string name = "New Hitzone";
		[SerializeField]
		private CapsuleCollider collider;
		[SerializeField]
		private bool isDestructible = true;
		[SerializeField]
		private ushort maxHP = 10;
		[System.NonSerialized]
		private ushort hp = 10;
		[SerializeField]
		private float activeDamageMultiplier = 1f;
		[SerializeField]
		private float disabledDamageMultiplier = 1f;

		[SerializeField]
		private Vector3 center = Vector3.zero;
		[SerializeField]
		private int direction;
		[SerializeField]
		private float radius = 1f;
		[SerializeField]
		private float height = 1f;
		//-------------------------------------------------------------------------
		public void Init(ESShip ship, byte index)
		{
			this.ship = ship;

			// Replaces whatever collider was assigned in the Inspector with a new component. The
			// controller later matches hits against this exact reference.
			this.collider = ship.gameObject.AddComponent<CapsuleCollider>();
			this.collider.center = this.center;
			this.collider.direction = this.direction;
			this.collider.height = this.height;
			this.collider.radius = this.radius;

			this.index = index;
			this.hp = this.maxHP;
		}
		//-------------------------------------------------------------------------
		public bool isHitzonesCollider(CapsuleCollider col)
		{
			return this.collider == col;
		}
		//-------------------------------------------------------------------------
		public Vector3 GetGlobalPosition()
		{
			return this.ship.transform.position + (this.ship.transform.rotation * this.center);
		}
		//-------------------------------------------------------------------------
		public Vector3 GetLocalPosition()
		{
			return this.ship.transform.localPosition + (this.ship.transform.rotation * this.center);
		}
		//-------------------------------------------------------------------------
		public byte GetIndex()
		{
			return this.index;
		}
		//-------------------------------------------------------------------------
		public void ApplyDamage(ushort damage, ESShip aggressor)
		{
			ushort d = 0;

			if (this.isDestructible == true)
			{
				if (this.isDestroyed == true)
				{
					d = (ushort)(damage * this.disabledDamageMultiplier);
				}
				else
				{
					// Computed as int so that a hit larger than the remaining HP goes negative
					// instead of wrapping. For example, hp 6 and damage 10 give -4, which destroys
					// the zone, zeroes HP and scales that same hit by the disabled multiplier.
					int diff = this.hp - damage;

					if (diff <= 0)
					{
						this.isDestroyed = true;
						this.hp = 0;
						d = (ushort)(damage * this.disabledDamageMultiplier);
					}
					else
					{
						this.hp = (ushort)diff;
						// Example: hp 10, damage 4 and multiplier 1.5 leave hp 6 and forward 6.
						// The cast truncates, so damage 5 with multiplier 0.5 forwards 2.
						d = (ushort)(damage * this.activeDamageMultiplier);
					}
				}
			}
			else
			{
				// Non-destructible hitzones never touch their HP and always scale by the active
				// multiplier.
				d = (ushort)(damage * this.activeDamageMultiplier);
			}

			this.ship.ApplyDamage(d, aggressor);
		}
		//-------------------------------------------------------------------------
		public byte Index
		{
			get
			{
				return this.index;
			}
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
		public string Name
		{
			get
			{
				return this.name;
			}
		}
	}
}
