/*
 * Base class for a pooled, networked ship. It holds Inspector tuning for flight, boost, heat,
 * experience and combat, exposes it through read-only properties, and keeps runtime flags plus HP
 * and heat values. OnAllocation calls InitShip, which caches the Rigidbody, weapons controller and
 * hitzone controller from the same GameObject, initialises both controllers with this ship and
 * then resets state. Weapon and hitzone queries are delegated to those controllers, so they need
 * InitShip to have run. Damage, healing, HP, heat, boost and overheat handling and Update are
 * empty virtuals here. ESHitzone forwards scaled hit damage into ApplyDamage.
 */
namespace ELNOVIK.ExileSkies
{
	using System.Collections.Generic;
	using DRAVOLIN.Networking;
	using UnityEngine;

	[System.Serializable]
	[DisallowMultipleComponent]
	public class ESShip : KKNetObject
	{
		/// <summary>
		/// Cached in InitShip. ResetParameters writes to it, so it must be set before any reset.
		/// </summary>
		[System.NonSerialized]
		protected Rigidbody body;
		[System.NonSerialized]
		protected bool isDestroyed;
		[System.NonSerialized]
		protected bool isInvulnerable;
		[System.NonSerialized]
		protected bool isMarkedForDestruction;
		[System.NonSerialized]
		protected bool isBoostActive;
		[System.NonSerialized]
		protected float boostPower;
		[System.NonSerialized]
		protected bool isBoostOverheated;
		[System.NonSerialized]
		protected bool isOverheating;
		[System.NonSerialized]
		protected bool isCannonReloading;
		[System.NonSerialized]
		protected bool isMissileReloading;

		/// <summary>
		/// Both controllers are looked up in InitShip from this GameObject and stay null until
		/// then.
		/// </summary>
		[System.NonSerialized]
		protected ESHitzoneController hitzoneController;
		[System.NonSerialized]
		protected ESWeaponsController weaponController;

		/// <summary>
		/// The heat value and its percentage are zeroed by ResetParameters, and nothing in this
		/// class raises them.
		/// </summary>
		[System.NonSerialized]
		protected ushort currentHeatValue;
		/// <summary>
		/// Set to maxHP by ResetParameters and to 0 by MarkAsDestroyed.
		/// </summary>
		[System.NonSerialized]
		protected ushort currentHPValue;
		[System.NonSerialized]
		protected float currentHeatPercentage;
		[System.NonSerialized]
		protected float requiredHeatPercentage;
		[System.NonSerialized]
		protected float currentHpPercentage;

		[SerializeField]
		protected ushort damageOnOverheat;
		[SerializeField]
		protected float maxTiltAngle;
		[SerializeField]
		protected bool lockVerticalRotation;
		[SerializeField]
		protected bool pitchRecovery;

		/// <summary>
		/// Both bounds default to a unit cube centred on the origin; this class only exposes them.
		/// </summary>
		[SerializeField]
		protected Bounds shipBounds = new Bounds(Vector3.zero, Vector3.one);
		[SerializeField]
		protected Bounds collectorBounds = new Bounds(Vector3.zero, Vector3.one);
		[SerializeField]
		protected ushort initialExp = 30;
		/// <summary>
		/// Normal and boost dispersion each come as a pair, an interval and a per-tick amount,
		/// passed out unchanged by the properties below.
		/// </summary>
		[SerializeField]
		protected int normalDispersionInterval = 15;
		[SerializeField]
		protected int boostDispersionInterval = 6;
		[SerializeField]
		protected ushort expDispersionPerTick = 1;
		[SerializeField]
		protected ushort expBoostDispersionPerTick = 2;
		[SerializeField]
		protected ushort expDispersionDamage = 1;

		[SerializeField]
		protected byte shipLevel = 1;
		[SerializeField]
		protected ushort maxHP = 10;
		[SerializeField]
		protected ushort expRewardForDestroy = 50;
		/// <summary>
		/// Returned by reference through ExpDropSettings, so callers edit the serialized list
		/// itself.
		/// </summary>
		[SerializeField]
		protected List<EnergySphereSpawnSetting> expDropSettings = new List<EnergySphereSpawnSetting>();

		/// <summary>
		/// Fixed damage amounts for hitting land and for ramming, exposed read-only.
		/// </summary>
		[SerializeField]
		protected ushort collisionDamageWithLand = 2;
		[SerializeField]
		protected ushort rammingDamage = 1;
		/// <summary>
		/// Used by IsInTargetableRange as an inclusive distance limit.
		/// </summary>
		[SerializeField]
		protected float maxTargetingDistance = 50f;
		[SerializeField]
		protected float lockOnTime = 3f;

		[SerializeField, Range(1f, 50f)]
		protected float boostSpeed = 5f;
		[SerializeField]
		protected float boostAccelerationTime = 1f;
		[SerializeField]
		protected AnimationCurve boostAccelerationCurve = new AnimationCurve();
		[SerializeField]
		protected float boostDeaccelerationTime = 1f;
		[SerializeField]
		protected AnimationCurve boostDeaccelerationCurve = new AnimationCurve();

		[SerializeField, Range(1, 65535)]
		protected ushort thermalMass = 100;
		[SerializeField, Range(0, 255)]
		protected byte heatAccumulationValue = 1;
		[SerializeField, Range(0, 255)]
		protected byte heatDissipationValue = 1;
		[SerializeField, Range(0, 255)]
		protected byte heatDissipationValueOnOverheat = 1;
		[SerializeField, Range(0, 255)]
		protected byte heatDissipationValueOnPlayerInput = 1;
		/// <summary>
		/// A fraction limited to 0..1 by its Range attribute, defaulting to 0.6, and returned by
		/// MaxHeatAccumulationFromCannonUsage.
		/// </summary>
		[SerializeField, Range(0, 1)]
		protected float maxHeatAccumulationPercentFromCannonUsage = 0.6f;
		/// <summary>
		/// Both chances are limited to 0..100 in the Inspector.
		/// </summary>
		[SerializeField, Range(0, 100)]
		protected byte boostOverheatChance = 60;
		[SerializeField, Range(0, 100)]
		protected byte boostExplosionChance = 10;

		[SerializeField]
		protected float forwardSpeed = 1f;
		[SerializeField]
		protected float yawSpeed = 1f;
		[SerializeField]
		protected float climbRotationRate = 1f;
		[SerializeField]
		protected float descentRotationRate = 1f;
		[SerializeField]
		protected float maxClimbAngle = 40f;
		[SerializeField]
		protected float maxDescentAngle = 45f;
		[SerializeField]
		protected float climbSpeed = 4f;
		[SerializeField]
		protected float descentSpeed = 4f;
		[SerializeField]
		protected float pitchRecoverySpeed = 0.05f;
		//-------------------------------------------------------------------------

		//-------------------------------------------------------------------------

		//-------------------------------------------------------------------------
		public virtual void InitShip()
		{
			// GetComponent returns null for a missing component, and the Init calls below would
			// then throw. So the Rigidbody and both controllers must sit on this GameObject.
			this.body = this.GetComponent<Rigidbody>();
			this.weaponController = this.GetComponent<ESWeaponsController>();
			this.hitzoneController = this.GetComponent<ESHitzoneController>();

			// The controllers are initialised before ResetParameters, which runs last because it
			// writes to the body cached above. Each hitzone's Init adds a new CapsuleCollider to
			// this GameObject, so every InitShip call adds another set.
			this.weaponController.Init(this);
			this.hitzoneController.Init(this);

			ResetParameters();
		}
		//-------------------------------------------------------------------------
		public virtual void ResetParameters()
		{
			// Puts the body back into a motionless, gravity-free state without interpolation. It
			// then refills HP to maxHP (percentage 1) and clears heat, boost power and all eight
			// state flags.
			this.body.useGravity = false;
			this.body.velocity = Vector3.zero;
			this.body.angularVelocity = Vector3.zero;
			this.body.interpolation = RigidbodyInterpolation.None;

			this.boostPower = 0f;
			this.currentHeatValue = 0;
			this.currentHeatPercentage = 0f;
			this.requiredHeatPercentage = 0f;
			this.currentHPValue = this.maxHP;
			this.currentHpPercentage = 1f;
			this.isDestroyed = false;
			this.isInvulnerable = false;
			this.isMarkedForDestruction = false;
			this.isOverheating = false;
			this.isBoostActive = false;
			this.isBoostOverheated = false;
			this.isCannonReloading = false;
			this.isMissileReloading = false;
		}
		//-------------------------------------------------------------------------
		protected virtual void Update()
		{

		}
		//-------------------------------------------------------------------------
		public float GetHitChance(Vector3 target, out byte weaponIndex)
		{
			float hitChance = 0f;
			// Returns the controller's hit chance only when the controller reports the target as
			// shootable, and 0 otherwise. weaponIndex is whatever the controller wrote.
			return this.weaponController.CheckIfTargetIsShootable(target, out weaponIndex, out hitChance) ? hitChance : 0f;
		}
		//-------------------------------------------------------------------------
		public Vector3 GetLocalPositionForWeapon(byte weaponIndex)
		{
			// Positions come from the weapons controller; weaponIndex is passed through without a
			// check here.
			return this.weaponController.GetWeaponLocalPosition(weaponIndex);
		}
		//-------------------------------------------------------------------------
		public Vector3 GetGlobalPositionForWeapon(byte weaponIndex)
		{
			return this.weaponController.GetWeaponGlobalPosition(weaponIndex);
		}
		//-------------------------------------------------------------------------
		public float GetHitChanceBasedOnNormalizedDistance(float distNorm)
		{
			// distNorm is a distance already divided by weapon range, and the shared curve is
			// sampled at it directly.
			return this.weaponController.HitChanceCurve.Evaluate(distNorm);
		}
		//-------------------------------------------------------------------------
		public float GetHitChanceBasedOnDistance(float distance, byte weaponIndex)
		{
			// Example: distance 5 with a weapon range of 10 samples the curve at 0.5. weaponIndex
			// must be a valid index into the controller's weapons.
			return this.weaponController.HitChanceCurve.Evaluate(distance / this.weaponController.Weapons[weaponIndex].Range);
		}
		//-------------------------------------------------------------------------
		public ushort GetWeaponDamage()
		{
			return this.weaponController.Damage;
		}
		//-------------------------------------------------------------------------
		public bool IsInTargetableRange(Vector3 target)
		{
			float dist = Vector3.Distance(this.transform.position, target);
			// The limit is inclusive: with maxTargetingDistance 50, a target exactly 50 away
			// counts as in range.
			return dist <= this.maxTargetingDistance;
		}
		//-------------------------------------------------------------------------
		public ESHitzone GetHitzoneByCollider(Collider col)
		{
			// The explicit cast throws InvalidCastException for any collider that is not a
			// CapsuleCollider, while a null collider passes through as null.
			return this.hitzoneController.GetHitzoneByCollider((CapsuleCollider)col);
		}
		//-------------------------------------------------------------------------
		public ESHitzone GetHitzoneByIndex(byte index)
		{
			// Bounds-checked: an index at or past the hitzone count returns null instead of
			// throwing. A byte index reaches at most 255.
			return (index < this.hitzoneController.Hitzones.Count) ? this.hitzoneController.Hitzones[index] : null;
		}
		//-------------------------------------------------------------------------
		public Rigidbody Body
		{
			get
			{
				// The cached Rigidbody, which is null until InitShip.
				return this.body;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsDestroyed
		{
			get
			{
				// Set by MarkAsDestroyed and cleared by ResetParameters and OnReserve.
				return this.isDestroyed;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsInvulnerable
		{
			get
			{
				return this.isInvulnerable;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsMarkedForDestruction
		{
			get
			{
				return this.isMarkedForDestruction;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsBoostActive
		{
			get
			{
				return this.isBoostActive;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsBoostOverheated
		{
			get
			{
				return this.isBoostOverheated;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsOverheating
		{
			get
			{
				return this.isOverheating;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsCannonReloading
		{
			get
			{
				return this.isCannonReloading;
			}
		}
		//-------------------------------------------------------------------------
		public bool IsMissileReloading
		{
			get
			{
				return this.isMissileReloading;
			}
		}
		//-------------------------------------------------------------------------
		public ushort CurrentHeatValue
		{
			get
			{
				return this.currentHeatValue;
			}
		}
		//-------------------------------------------------------------------------
		public ushort CurrentHPValue
		{
			get
			{
				return this.currentHPValue;
			}
		}
		//-------------------------------------------------------------------------
		//-------------------------------------------------------------------------
		protected virtual void ModifyHP(ushort newHP)
		{

		}
		//-------------------------------------------------------------------------
		protected virtual void ModifyHeatPoints(ushort newHeatPoints)
		{

		}
		//-------------------------------------------------------------------------
		protected virtual void ChangedBoostMode(bool isActive)
		{

		}
		//-------------------------------------------------------------------------
		protected virtual void ChangedOverheatMode(bool isActive)
		{

		}
		//-------------------------------------------------------------------------
		//-------------------------------------------------------------------------
		public virtual void ApplyDamage(ushort damage, ESShip aggressor)
		{

		}
		//-------------------------------------------------------------------------
		public virtual void ApplyHeal(ushort healValue)
		{

		}
		//-------------------------------------------------------------------------
		protected virtual void MarkAsDestroyed()
		{
			// Only HP and isDestroyed change; isMarkedForDestruction and the other flags are left
			// as they are.
			this.currentHPValue = 0;
			this.isDestroyed = true;
		}
		//-------------------------------------------------------------------------
		//-------------------------------------------------------------------------
		public override void OnAllocation()
		{
			// Every allocation runs the full InitShip, so controllers and hitzone colliders are
			// set up here.
			base.OnAllocation();
			this.InitShip();
		}
		//-------------------------------------------------------------------------
		public override void OnReserve(Transform parent, Vector3 position, Quaternion rotation)
		{
			// Reserve clears only isDestroyed. HP, heat and the other flags keep their values from
			// before release unless ResetParameters is called.
			base.OnReserve(parent, position, rotation);
			this.isDestroyed = false;
		}
		//-------------------------------------------------------------------------
		public Bounds ShipBounds
		{
			get
			{
				return this.shipBounds;
			}
		}
		//-------------------------------------------------------------------------
		public Bounds CollectorBounds
		{
			get
			{
				return this.collectorBounds;
			}
		}
		//-------------------------------------------------------------------------
		public ushort InitialExp
		{
			get
			{
				return this.initialExp;
			}
		}
		//-------------------------------------------------------------------------
		public int NormalDispersionInterval
		{
			get
			{
				return this.normalDispersionInterval;
			}
		}
		//-------------------------------------------------------------------------
		public int BoostDispersionInterval
		{
			get
			{
				return this.boostDispersionInterval;
			}
		}
		//-------------------------------------------------------------------------
		public ushort ExpDispersionPerTick
		{
			get
			{
				return this.expDispersionPerTick;
			}
		}
		//-------------------------------------------------------------------------
		public ushort ExpBoostDispersionPerTick
		{
			get
			{
				return this.expBoostDispersionPerTick;
			}
		}
		//-------------------------------------------------------------------------
		public ushort ExpDispersionDamage
		{
			get
			{
				return this.expDispersionDamage;
			}
		}
		//-------------------------------------------------------------------------
		public byte ShipLevel
		{
			get
			{
				return this.shipLevel;
			}
		}
		//-------------------------------------------------------------------------
		public ushort MaxHP
		{
			get
			{
				return this.maxHP;
			}
		}
		//-------------------------------------------------------------------------
		public ushort ExpRewardForDestroy
		{
			get
			{
				return this.expRewardForDestroy;
			}
		}
		//-------------------------------------------------------------------------
		public List<EnergySphereSpawnSetting> ExpDropSettings
		{
			get
			{
				// Hands out the serialized list itself, not a copy.
				return this.expDropSettings;
			}
		}

		//-------------------------------------------------------------------------
		public ushort CollisionDamageWithLand
		{
			get
			{
				return this.collisionDamageWithLand;
			}
		}
		//-------------------------------------------------------------------------
		public ushort RammingDamage
		{
			get
			{
				return this.rammingDamage;
			}
		}
		//-------------------------------------------------------------------------
		public float MaxTargetingDistance
		{
			get
			{
				return this.maxTargetingDistance;
			}
		}
		//-------------------------------------------------------------------------
		public float LockOnTime
		{
			get
			{
				return this.lockOnTime;
			}
		}
		//-------------------------------------------------------------------------
		public float CannonReloadTime
		{
			get
			{
				// Reads through to the weapons controller, which is null before InitShip.
				return this.weaponController.CannonReloadTime;
			}
		}
		//-------------------------------------------------------------------------
		public float MissileReloadTime
		{
			get
			{
				// Same delegation as CannonReloadTime, with the same dependency on InitShip.
				return this.weaponController.MissileReloadTime;
			}
		}
		//-------------------------------------------------------------------------
		public ushort ThermalMass
		{
			get
			{
				return this.thermalMass;
			}
		}
		//-------------------------------------------------------------------------
		public float MaxHeatAccumulationFromCannonUsage
		{
			get
			{
				// The property name drops "Percent" but returns the 0..1 fraction field.
				return this.maxHeatAccumulationPercentFromCannonUsage;
			}
		}
		//-------------------------------------------------------------------------
		public float ForwardSpeed
		{
			get
			{
				return this.forwardSpeed;
			}
		}
		//-------------------------------------------------------------------------
		public float YawSpeed
		{
			get
			{
				return this.yawSpeed;
			}
		}
		//-------------------------------------------------------------------------
		public float ClimbRotationRate
		{
			get
			{
				return this.climbRotationRate;
			}
		}
		//-------------------------------------------------------------------------
		public float DescentRotationRate
		{
			get
			{
				return this.descentRotationRate;
			}
		}
		//-------------------------------------------------------------------------
		public float MaxTiltAngle
		{
			get
			{
				return this.maxTiltAngle;
			}
		}
		//-------------------------------------------------------------------------
		public bool LockVerticalRotation
		{
			get
			{
				return this.lockVerticalRotation;
			}
		}
		//-------------------------------------------------------------------------
		public float MaxClimbAngle
		{
			get
			{
				return this.maxClimbAngle;
			}
		}
		//-------------------------------------------------------------------------
		public float MaxDescentAngle
		{
			get
			{
				return this.maxDescentAngle;
			}
		}
		//-------------------------------------------------------------------------
		public float ClimbSpeed
		{
			get
			{
				return this.climbSpeed;
			}
		}
		//-------------------------------------------------------------------------
		public float DescentSpeed
		{
			get
			{
				return this.descentSpeed;
			}
		}
		//-------------------------------------------------------------------------
		public bool PitchRecovery
		{
			get
			{
				return this.pitchRecovery;
			}
		}
		//-------------------------------------------------------------------------
		public float PitchRecoverySpeed
		{
			get
			{
				return this.pitchRecoverySpeed;
			}
		}
		//-------------------------------------------------------------------------
	}
}
