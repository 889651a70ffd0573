/*
 * Describes a ship-mounted weapon. ESWeaponTransform groups a transform with an effect offset and
 * an effect name. ESWeapon holds a mount offset, a facing rotation, a range and four angular
 * limits. After Init supplies the weapons controller, isTargetInRange tests a point against the
 * range and then against horizontal and vertical arcs measured from the controller's axes.
 */
namespace ELNOVIK.ExileSkies
{
	using System.Collections.Generic;
	using UnityEngine;

	[System.Serializable]
	public sealed class ESWeaponTransform
	{
		[SerializeField]
		public Transform mainTransform;
		[SerializeField]
		public Vector3 effectOffset = Vector3.zero;
		[SerializeField]
		public string shootEffectName = string.Empty;
	}
	//-----------------------------------------------------------------------------
	[System.Serializable]
	public class ESWeapon
	{
		[System.NonSerialized]
		protected ESWeaponsController manager;

		[SerializeField]
		protected string name = "New Weapon";
		[SerializeField]
		protected Vector3 position = Vector3.zero;
		[SerializeField]
		protected Quaternion forwardRotation = Quaternion.identity;

		[SerializeField]
		protected float range = 10f;

		/// <summary>
		/// The arc limits are compared against Atan2 results, so they are radians; 0.6 is about 34
		/// degrees.
		/// </summary>
		[SerializeField]
		protected float verticalUpArcLimit = 0.6f;
		[SerializeField]
		protected float verticalDownArcLimit = 0.6f;

		[SerializeField]
		protected float horizontalLeftArcLimit = 0.6f;
		[SerializeField]
		protected float horizontalRightArcLimit = 0.6f;

		[SerializeField]
		protected List<ESWeaponTransform> weaponTransforms = new List<ESWeaponTransform>();

		[SerializeField]
		protected MeshRenderer[] weaponRenderers = new MeshRenderer[0];
		//-------------------------------------------------------------------------
		public virtual void Init(ESWeaponsController manager)
		{
			this.manager = manager;
		}
		//-------------------------------------------------------------------------
		public bool isTargetInRange(Vector3 targetPosition, out float dist)
		{
			Transform t = this.manager.transform;

			// The offset is added to the controller's local position without being rotated.
			Vector3 weaponWorldPosition = t.localPosition + this.position;

			// On a false return, dist keeps this raw distance; only a full pass normalises it.
			dist = Vector3.Distance(targetPosition, weaponWorldPosition);
			if (dist > this.range)
			{
				return false;
			}

			Vector3 direction = targetPosition - weaponWorldPosition;
			float dotForward = Vector3.Dot(direction, this.forwardRotation * t.forward);
			float dotRight = Vector3.Dot(direction, this.forwardRotation * t.right);
			// Positive angles lie to the right. A target straight behind gives Atan2(0, -1) = π,
			// which exceeds either limit, so rear targets fail.
			float angleHorizontal = Mathf.Atan2(dotRight, dotForward);

			if (angleHorizontal < -this.horizontalLeftArcLimit || angleHorizontal > this.horizontalRightArcLimit)
			{
				return false;
			}

			float dotUp = Vector3.Dot(direction, this.forwardRotation * t.up);
			// Reuses dotForward from the horizontal test, so pitch is judged in the forward-up
			// plane independently of yaw.
			float angleVertical = Mathf.Atan2(dotUp, dotForward);

			if (angleVertical < -this.verticalDownArcLimit || angleVertical > this.verticalUpArcLimit)
			{
				return false;
			}

			// Example: range 10 and a target 8 away return true with dist 0.8.
			dist = dist / this.range;

			return true;
		}
		//-------------------------------------------------------------------------
		public Vector3 Position
		{
			get
			{
				return this.position;
			}
		}
		//-------------------------------------------------------------------------
		public Quaternion ForwardRotation
		{
			get
			{
				return this.forwardRotation;
			}
		}
		//-------------------------------------------------------------------------
		public float Range
		{
			get
			{
				return this.range;
			}
		}
		//-------------------------------------------------------------------------
		public MeshRenderer[] WeaponRenderers
		{
			get
			{
				return this.weaponRenderers;
			}
		}
		//-------------------------------------------------------------------------
	}
}
