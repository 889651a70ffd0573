/*
 * Drives one pooled, networked missile through its flight. OnAllocation caches the trail and
 * rigidbody, and OnReserve positions the missile. Launch stores the target hitzone, activates the
 * object and starts a coroutine that, for lifetime seconds, pushes the missile forward and turns
 * it toward the hitzone's world position. When that time ends or the missile touches land, Timeout
 * switches on gravity, and after freeFallTime real seconds OnRelease clears the trail and stops
 * the body. Touching an object on the hitzone layer calls Hit, which releases the missile at once.
 */
namespace ELNOVIK.ExileSkies
{
	using DRAVOLIN.Networking;
	using UnityEngine;

	[SerializeField]
	[RequireComponent(typeof(Rigidbody))]
	[RequireComponent(typeof(BoxCollider))]
	public class ESMissile : KKNetObject
	{
		[System.NonSerialized]
		private ESShip launchingShip;
		[System.NonSerialized]
		private ESHitzone targetHitzone;
		[System.NonSerialized]
		private TrailRenderer trail;
		[System.NonSerialized]
		private Rigidbody body;
		[System.NonSerialized]
		protected bool isPlayerOwned;

		[Space(5), Header("### GENERAL PARAMETERS")]
		[SerializeField, Range(5f, 20f)]
		private float lifetime = 5f;
		[SerializeField, Range(5f, 20f)]
		private float freeFallTime = 5f;
		[SerializeField, Range(0, 200)]
		protected ushort damage = 10;
		[SerializeField, Range(0.1f, 50f)]
		private float speed = 1f;
		[SerializeField]
		private AnimationCurve speedMultiplierCurve = new AnimationCurve();
		[SerializeField, Range(0.1f, 25f)]
		private float rotationSpeed = 1f;
		[SerializeField]
		private AnimationCurve rotationMultiplierCurve = new AnimationCurve();

		[Space(10), Header("### EFFECTS")]
		[SerializeField]
		protected string onExplosion = string.Empty;
		[SerializeField]
		protected string rider = string.Empty;
		//----------------------------------------------------------------------------
		public float Lifetime
		{
			get
			{
				return this.lifetime;
			}
		}
		//----------------------------------------------------------------------------
		public float FreeFallTime
		{
			get
			{
				return this.freeFallTime;
			}
		}
		//----------------------------------------------------------------------------
		public float Speed
		{
			get
			{
				return this.speed;
			}
		}
		//----------------------------------------------------------------------------
		public float RotationSpeed
		{
			get
			{
				return this.rotationSpeed;
			}
		}
		//----------------------------------------------------------------------------
		public ESShip LaunchingShip
		{
			get
			{
				return this.launchingShip;
			}
		}
		//----------------------------------------------------------------------------
		public ESHitzone TargetHitzone
		{
			get
			{
				return this.targetHitzone;
			}
		}
		//----------------------------------------------------------------------------
		public override void OnAllocation()
		{
			base.OnAllocation();

			// GetComponent returns null when there is no TrailRenderer, which is why OnRelease
			// checks trail before clearing it. The Rigidbody is required by the class attribute.
			this.trail = this.GetComponent<TrailRenderer>();
			this.body = this.GetComponent<Rigidbody>();
		}
		//----------------------------------------------------------------------------
		public override void OnReserve(Transform parent, Vector3 position, Quaternion rotation)
		{
			// Pooled reuse; ownership is reset each time the missile is taken from the pool. The base takes it out of
			// the inactive pool root (under parent) and activates it; without it Launch could not start the flight.
			base.OnReserve(parent, position, rotation);
			this.isPlayerOwned = false;
			this.transform.position = position;
			this.transform.rotation = rotation;
		}
		// ----------------------------------------------------------------------------
		public override void OnRelease()
		{
			base.OnRelease();

			if (this.trail != null)
			{
				this.trail.Clear();
			}

			this.body.velocity = Vector3.zero;
			this.body.angularVelocity = Vector3.zero;
			this.body.useGravity = false;
		}
		//----------------------------------------------------------------------------
		public virtual void Launch(ESHitzone targetHitzone)
		{
			this.targetHitzone = targetHitzone;
			this.gameObject.SetActive(true);

			this.StartCoroutine(MissileUpdate());
		}
		//----------------------------------------------------------------------------
		private System.Collections.IEnumerator MissileUpdate()
		{
			float currentTime = 0f;
			float currentTimeStep = 0f;

			while (currentTimeStep < 1f)
			{
				currentTime += Time.deltaTime;
				// Example: lifetime 5 with 2.5 s elapsed gives step 0.5. The loop ends on the
				// first frame where elapsed time reaches lifetime.
				currentTimeStep = currentTime / this.lifetime;

				// Without a target the missile neither thrusts nor turns, but it still waits out
				// its lifetime before Timeout.
				if (targetHitzone != null)
				{
					this.body.AddForce(this.transform.forward * speed * this.speedMultiplierCurve.Evaluate(currentTimeStep));
					// Quaternion.Lerp clamps its factor to 0..1. So rotationSpeed 2 with a curve
					// value of 0.5 or more snaps straight onto the target direction each frame.
					this.body.rotation = Quaternion.Lerp(this.body.rotation, Quaternion.LookRotation(this.targetHitzone.GetGlobalPosition() - this.transform.position), this.rotationSpeed * this.rotationMultiplierCurve.Evaluate(currentTimeStep));
				}

				yield return null;
			}

			this.Timeout();
		}
		//----------------------------------------------------------------------------
		protected virtual void Hit(ESShip hitShip)
		{

			// The base behaviour ignores the struck ship and only returns the missile to the pool;
			// overrides can act on the ship first.
			this.OnRelease();
		}
		//----------------------------------------------------------------------------
		protected virtual void Timeout()
		{
			this.StartCoroutine(FreeFallUpdate());
		}
		//----------------------------------------------------------------------------
		private System.Collections.IEnumerator FreeFallUpdate()
		{
			this.body.useGravity = true;
			// A real-time wait, so the fall length ignores Time.timeScale.
			yield return new WaitForSecondsRealtime(this.freeFallTime);

			this.OnRelease();
		}
		//----------------------------------------------------------------------------
		private void OnCollisionEnter(Collision collision)
		{
			int layer = collision.gameObject.layer;

			// Collisions on any layer other than land or hitzone are ignored.
			switch ((LAYER)layer)
			{
				case LAYER.LAND:
					this.Timeout();
					break;

				case LAYER.HITZONE:
					// ESHitzone.Init adds hitzone colliders to the ship's own GameObject, so the
					// ship component is found on the struck object itself.
					ESShip ship = collision.gameObject.GetComponent<ESShip>();
					this.Hit(ship);
					break;

			}
		}
		//----------------------------------------------------------------------------

	}
}
