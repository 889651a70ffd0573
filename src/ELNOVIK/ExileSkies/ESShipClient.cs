using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ELNOVIK.ExileSkies
{
	[Serializable]
	[DisallowMultipleComponent]
	public sealed class ESShipClient : ESShip
	{
		#region Variables
		#region Transient Data
			//collider handling for client ship only
			[NonSerialized]
			private byte pendingLandCollisionTicks = 0;
			[NonSerialized]
			private readonly Dictionary<ushort, byte> pendingCollision = new Dictionary<ushort, byte>(10);
			[NonSerialized]
			public Action onLandCollision;
			private readonly Collider[] engCols = new Collider[1];//single hitbox only

			//boost flags
			[NonSerialized]
			private Coroutine boostUpCourotine;
			[NonSerialized]
			private Coroutine boostDownCourotine;
			[NonSerialized]
			private float currentBoostInertiaTime = 0;

			//deep handling flag instead of calculating it multiple times
			[NonSerialized]
			private bool isClientShip = false;

			[NonSerialized]
			public bool isUpdateLock = false;  //Are you sure you want to change this variable, dude?

			//materials refs
			[NonSerialized]
			private MaterialPropertyBlock propellersMPB;
			[NonSerialized]
			private MaterialPropertyBlock weaponsMPB;
			[NonSerialized]
			private MaterialPropertyBlock horizontalRudderMPB;
			[NonSerialized]
			private MaterialPropertyBlock verticalRudderMPB;
			[NonSerialized]
			private MaterialPropertyBlock engineMPB;

			//pitch recovery
			public float requestedPitch = 0f;
			public float pitchRecov = 0f;

			float lastPitchPower = 0f;

			//roll
			float lastRollDegree = 0f;

			//specific visual props state
			[NonSerialized]
			private Action updateVisualPropellersState = () => { };
			bool arePropellersBoosting = false;
			[NonSerialized]
			private Action updateVisualHorizontalRudderState = () => { };
			[NonSerialized]
			private Action updateVisualVerticalRudderState = () => { };
			float currentHorizontalTilt = 0;
			float currentVerticalTilt = 0;
			[NonSerialized]
			private Action updateVisualEngineState = () => { };

			//lerped position/rotation for global movement
			private Vector3 glPos = Vector3.zero;
			private Quaternion glRot = Quaternion.identity;
		#endregion

		#region Serialized Data
			[SerializeField]
			private bool requiresLookAt = false;

			//mouth visual on player ship nose
			[SerializeField]
			private Animator mouthAnimator = null;

			//visual clas
			[SerializeField]
			private MeshRenderer engine = null;

			[SerializeField]
			private MeshRenderer horizontalRudder = null;

			[SerializeField]
			private MeshRenderer verticalRudder = null;

			//effects
			[NonSerialized]
			private ESEffect currentHeavyDamageEffect = null;
			[NonSerialized]
			private ESEffect currentLightDamageEffect = null;
			[NonSerialized]
			private ESEffect currentOverheatingEffect = null;
			[NonSerialized]
			private ESEffect currentOverheatedEffect = null;
			[NonSerialized]
			private ESEffect currentBoostingEffect = null;

			//to control open mouth after energy collect
			Coroutine mouthCloseTimer = null;
		#endregion

		#region Serialized Settings
			//neccesity of camera shift to see desired point
			[SerializeField]
			private Vector3 cameraDisplacement = Vector3.zero;

			[SerializeField]
			private string spawnEffect = string.Empty;

			[SerializeField]
			private string shadow = string.Empty;

			[SerializeField]
			private string explosionEffect = string.Empty;

			//damage visuals
			[SerializeField]
			private string mediumDamageEffect = string.Empty;
			[SerializeField]
			private float showMediumDamageEffectIfHpBelowPercent = 0.7f;
			[SerializeField]
			private string heavyDamageEffect = string.Empty;
			[SerializeField]
			private float showHeavyDamageEffectIfHpBelowPercent = 0.4f;

			//boost visuals
			[SerializeField]
			private string boostingEffect = string.Empty;

			//overheat visuals
			[SerializeField]
			private string overheatingEffect = string.Empty;
			[SerializeField]
			private float showOverheatingEffectAfterHeat = 0.4f;
			[SerializeField]
			private string overheatedEffect = string.Empty;

			//cannon settings
			[SerializeField]
			private string cannonProjectile = string.Empty;
			[SerializeField]
			private string cannonShootEffect = string.Empty;
			[SerializeField]
			private string cannonReadyEffect = string.Empty;

			//engine visual settings
			[SerializeField]
			private Color32 engineGlowColor = new Color32(255, 0, 0, 255);
			[SerializeField]
			private Color32 engineTintGlowColor = new Color32(255, 128, 0, 255);
			[SerializeField]
			private AnimationCurve engineGlowCurve = new AnimationCurve();
			[SerializeField]
			private AnimationCurve engineTintGlowCurve = new AnimationCurve();

			//propellers and rudder settings
			[SerializeField]
			private MeshRenderer[] propellerRenders = new MeshRenderer[0];
			[SerializeField]
			private float propellersNormalSpinRate = 5f;
			[SerializeField]
			private float propellersBoostSpinRate = 10f;
			[SerializeField]
			private float horizontalRudderMaxRotation = 40f;
			[SerializeField]
			private float verticalRudderMaxRotation = 40f;
		#endregion
		#endregion

		#region MonoBehaviour
		/// <summary>
		/// Only effects, vibration and sound happen here. Counting for the server is done in
		/// OnCollisionStay and sent on Tick.
		/// </summary>
		private void OnCollisionEnter(Collision collision)
		{
			//avoid client on land collision - its doing it in OnCollisionStay more efficient and with processing pendingLandCollision

			LAYER layer = (LAYER)collision.gameObject.layer;

			switch (layer)
			{
				case LAYER.LAND:
				case LAYER.LAND_BORDER:
					//calculate client land collision on Tick()
					//but display VFX always
					Controller<EffectsController>.Instance.ShowEffect("LandCollision", collision.contacts[0].point);

					// Vibration and sound are for the local player only. Effects show for every
					// ship.
					if (isClientShip)
					{
						if (ApplicationController.Vibration)
						{
							Controller<ESAnalytics>.Instance.vibrationCount++;
							Handheld.Vibrate();
						}
						Controller<SoundController>.Instance.PlayLandCollisionSE();
					}

					break;
				case LAYER.HITZONE:
					//calculate ship and camera shake on Tick()
					//but display VFX always
					Controller<EffectsController>.Instance.ShowEffect("ShipCollision", collision.contacts[0].point);

					if (isClientShip)
					{
						if (ApplicationController.Vibration)
						{
							Controller<ESAnalytics>.Instance.vibrationCount++;
							Handheld.Vibrate();
						}
						Controller<SoundController>.Instance.PlayShipToShipCollisionSE(shipLevel);
					}

					break;
			}
		}//fn OnCollisionEnter

		private void OnCollisionStay(Collision collision)
		{
			// Only the local player's ship records collisions for the server.
			if(!isClientShip)
			{
				//damaging others not required for enemy ship
				return;
			}

			LAYER layer = (LAYER)collision.gameObject.layer;

			switch (layer)
			{
				case LAYER.LAND:
				case LAYER.LAND_BORDER:
					// Capped at 3, so the count sent per Tick stays bounded however many contact
					// frames occur between ticks.
					if (pendingLandCollisionTicks < 3)
					{
						pendingLandCollisionTicks++;
					}

					if (onLandCollision != null)
					{
						onLandCollision();
					}
					break;
				case LAYER.HITZONE:

					// Enemy ships on this layer are expected to carry this component. Without it,
					// the contact is skipped with a warning.
					ESShipClient enemyShip = collision.gameObject.GetComponent<ESShipClient>();

					if(enemyShip == null)
					{
						Debug.LogWarning("[CLIENT][SHIP] OnCollisionStay - ship component is missing");
						return;
					}

					ushort shipId = enemyShip.ObjectId;

					byte val;
					// Records each enemy ship once per Tick, whatever the number of contact
					// frames. The stored value is always 1.
					if (this.pendingCollision.TryGetValue(shipId, out val) == false)
					{
						this.pendingCollision.Add(shipId, 1);
					}

					break;
			}
		}//fn OnCollisionStay
		#endregion

		#region Reuseable Courotines
		private IEnumerator BoostUp()
		{
			// Continues from the current inertia, so a boost that restarts midway through slowing
			// down does not jump back to 0. It covers 0..1 in boostAccelerationTime seconds.
			while (currentBoostInertiaTime <= 1)
			{ 
				yield return new WaitForEndOfFrame();
				// The curve is evaluated before the increment, so the first frame uses the value
				// where the previous ramp left off.
				this.boostPower = this.boostAccelerationCurve.Evaluate(currentBoostInertiaTime);
				currentBoostInertiaTime += Time.deltaTime / boostAccelerationTime;
			}

			boostUpCourotine = null;
		}//fn BoostUp

		private IEnumerator BoostDown()
		{
			// Mirrors BoostUp on the same inertia value, taking boostDeaccelerationTime seconds to
			// go from 1 to 0.
			while (currentBoostInertiaTime > 0)
			{
				yield return new WaitForEndOfFrame();
				this.boostPower = this.boostDeaccelerationCurve.Evaluate(currentBoostInertiaTime);
				currentBoostInertiaTime -= Time.deltaTime / boostDeaccelerationTime;
			}

			boostDownCourotine = null;
		}//fn BoostDown
		#endregion

		#region Shared Interface
		/// <summary>
		/// Global movement of others player (not your player or enemy)
		/// </summary>
		/// <param name="newPosition"></param>
		/// <param name="newRotation"></param>
		public override void UpdateTransform(Vector3 newPosition, Quaternion newRotation)
		{
			// Only remote ships take server transforms. The local ship is steered from gyro input,
			// and a server update must not override it.
			if(!isClientShip)
			{
				glPos = newPosition;
				glRot = newRotation;
			}
		}
		#endregion

		#region Player Controls
		public void MarkAsPlayerShip()
		{
			isClientShip = true;
			// The local player's ship always uses the highest detail level.
			isLodTickActive = false;//always disable LOD, for us its 0 anyway
			base.ShowLevel0Lod();

			Controller<SoundController>.Instance.PlayShipFlyLoop(shipLevel);

			StartCoroutine( FlashDown() );
		}//fn MarkAsPlayerShip

		public void LevelUpPlayerShip()
		{
			StartCoroutine( FlashUp() );
		}//fn LevelUpPlayerShip

		private IEnumerator FlashDown()
		{			
			float luTime = 0;
			float fVal = 1;
			
			while(luTime < 1)
			{
				// Level-up flash fades alpha from 1 to 0 over about 1 second, then forces 0.
				fVal -= Time.deltaTime;

				//engine color
				engineMPB.SetFloat("_LevelUpAlpha", fVal);
				this.engine.SetPropertyBlock(engineMPB);

				//propellers color
				propellersMPB.SetFloat("_LevelUpAlpha", fVal);
				UpdatePropellersMPB();

				//weapons colors
				weaponsMPB.SetFloat("_LevelUpAlpha", fVal);
				weaponController.UpdateWeaponsMPB(weaponsMPB);

				luTime += Time.deltaTime;
				yield return null;
			}

			//back to normal
			propellersMPB.SetFloat("_LevelUpAlpha", 0f);
			UpdatePropellersMPB();
			engineMPB.SetFloat("_LevelUpAlpha", 0f);
			this.engine.SetPropertyBlock(engineMPB);	
			weaponsMPB.SetFloat("_LevelUpAlpha", 0f);
			weaponController.UpdateWeaponsMPB(weaponsMPB);
		}//fn FlashDown

		private IEnumerator FlashUp()
		{			
			float luTime = 0;
			float fVal = 0;
			
			while(luTime < .5f)
			{
				// Brightens alpha from 0 to about 0.5 over half a second, then drops straight back
				// to 0.
				fVal += Time.deltaTime;

				//engine color
				engineMPB.SetFloat("_LevelUpAlpha", fVal);
				this.engine.SetPropertyBlock(engineMPB);

				//propellers color
				propellersMPB.SetFloat("_LevelUpAlpha", fVal);
				UpdatePropellersMPB();

				//weapons colors
				weaponsMPB.SetFloat("_LevelUpAlpha", fVal);
				weaponController.UpdateWeaponsMPB(weaponsMPB);

				luTime += Time.deltaTime;
				yield return null;
			}

			//back to normal
			propellersMPB.SetFloat("_LevelUpAlpha", 0f);
			UpdatePropellersMPB();
			engineMPB.SetFloat("_LevelUpAlpha", 0f);
			this.engine.SetPropertyBlock(engineMPB);	
			weaponsMPB.SetFloat("_LevelUpAlpha", 0f);
			weaponController.UpdateWeaponsMPB(weaponsMPB);
		}//fn FlashUp

		public Vector3 GetCollectorCenter()
		{
			// Only the z of the collector center is used, projected along the ship's forward
			// direction.
			return this.transform.position + this.transform.forward * this.collectorBounds.center.z;
		}//fn GetCollectorCenter

		public Vector3 GetCollectorLocalCenter()
		{
			return this.collectorBounds.center;
		}//fn GetCollectorLocalCenter

		public bool HasMultipleHitzones()
		{
			// True only when there are two or more hitzones.
			return this.hitzoneController.Hitzones.Count > 1;
		}//fn HasMultipleHitzones

		public void MarkForExplosionOnNextHit(EXILE_SKIES_DEATH_REASON reason)
		{
			isMarkedForDestruction = true;

			// A curse death marks the ship without showing an explosion yet. The next GotHit will
			// show it.
			if(reason != EXILE_SKIES_DEATH_REASON.__CURSE)
			{
				//visual planned explosion, but can be intercepted by other destruction
				//otherwise nothing need to happen :3
				ShowVisualExplosion();
			}
		}//fn MarkForExplosionOnNextHit

		public void GotHit()
		{
			//this trigger camera shake and device, speaker vibration
			if (isClientShip)
			{
				if (ApplicationController.Vibration)
				{
					Handheld.Vibrate();
					Controller<ESAnalytics>.Instance.vibrationCount++;
				}

				if (Controller<CameraController>.Instance != null)
				{
					Controller<CameraController>.Instance.Splash();
				}

				Controller<SoundController>.Instance.PlayHitPlayer();
			}//fn if(isClientShip)
			else if (Controller<UITargetingController>.Instance != null && Controller<UITargetingController>.Instance.MainTargetShip != null && this == Controller<UITargetingController>.Instance.MainTargetShip)
			{
				//hey beautiful... this enemy is me-chan!
				Controller<CameraController>.Instance.SmallShake();
			}//fn else if (Controller<UITargetingController>.Instance != null)

			// A ship marked earlier explodes on the first hit after marking.
			if (isMarkedForDestruction && !isDestroyed)
			{
				//first, only the client will present this
				ShowVisualExplosion();
			}

		}//fn GotHit
		#endregion

		#region Transform Update
		protected override void Update()
		{
			if(isUpdateLock)
			{
				return;
			}
	
			if(isClientShip)
			{
				// Input is ignored once destroyed, so the ship falls under its own physics while
				// the camera watches.
				if (isDestroyed)
				{
					//just stop controls to make it look like your ship is falling
					Controller<CameraController>.Instance.LookAtMode();
				}
				else
				{
					//gyro vals
					float roll = Controller<GyroController>.Instance.Y;
					float pitch = Controller<GyroController>.Instance.X;

					//specific visuals updates
					//no other visual flow required
					currentHorizontalTilt = roll * horizontalRudderMaxRotation;
					currentVerticalTilt = pitch * verticalRudderMaxRotation;

					updateVisualHorizontalRudderState();
					updateVisualVerticalRudderState();

					// Displayed heat eases toward the server value at a factor of 2*deltaTime. The
					// overheat check repeats here so the effect ends once the eased value drops.
					if (currentHeatPercentage != requiredHeatPercentage)
					{
						currentHeatPercentage = Mathf.Lerp(currentHeatPercentage, requiredHeatPercentage, Time.deltaTime * 2);
						updateVisualEngineState();

						//we need to check it also in update for overheat ending (see else if just below)
						ShowOverheatEffectBasedOnHeatPercentage();
					}

					// Analytics count boost time only while boost is active.
					if (this.isBoostActive == true)
					{
						Controller<ESAnalytics>.Instance.boostTime += Time.deltaTime;
					}

					ClientMovement();
				}//fn else isDestroyed
			}//fn if(isClientShip)
			else if(!isDestroyed)
			{
				// A factor of deltaTime closes that fraction of the gap each frame, e.g. about
				// 1.7% at 60 fps, so remote ships trail smoothly behind server positions.
				this.transform.localPosition = Vector3.Lerp(this.transform.localPosition, glPos, Time.deltaTime);
				this.transform.localRotation = Quaternion.Lerp(this.transform.localRotation, glRot, Time.deltaTime);
			}
			else if(!isCulled)
			{
				//simplified local position update
				this.transform.position += this.transform.forward * this.forwardSpeed * Time.deltaTime;
			}
		}//fn Update

		void LateUpdate()
		{
			// Runs in LateUpdate so the camera and targeting use the position already moved in
			// Update.
			if(isClientShip && !isDestroyed)
			{
				Controller<CameraController>.Instance.FollowTick(this.transform.position, this.transform.rotation);

				if(Controller<UITargetingController>.Instance != null)
				{
					Controller<UITargetingController>.Instance.TargetingTick();
				}
			}
		}//fn LateUpdate
		#endregion

		#region Specific Ship Tick
		/// <summary>
		/// Net Event like :D Tick
		/// </summary>
		public override void Tick()
		{
			base.Tick();

			// Collisions gathered since the last Tick are handed over, then cleared so that each
			// one is reported only once.
			if (pendingCollision.Count > 0)
			{
				//request pendingCollision information
				Controller<UIController>.Instance.World.CompilePendingCollisions(this.pendingCollision);
				pendingCollision.Clear();
			}

			// Sends the capped land-contact count and resets it, so the next Tick reports only new
			// contacts.
			if (this.pendingLandCollisionTicks > 0)
			{
				//reset pendingLandCollisionTicks value
				//turn it off, to prevent wrong client speed reduction - see fn PositionIntegrity for details
				//*when client ground collision happens, server need to reduce speed to 0 if speed is low and rise if speed is high
				Controller<UIController>.Instance.World.CompilePendingLandCollisions(pendingLandCollisionTicks);
				pendingLandCollisionTicks = 0;
			}
		}//fn Tick

		public void ClientMovement()
		{
			//gyro vals
			float roll = Controller<GyroController>.Instance.Y;
			float pitch = Controller<GyroController>.Instance.X;

			float speed = forwardSpeed;
			if (boostPower != 0)
			{
				Controller<SoundController>.Instance.PlayShipBoostSound(boostPower);
				speed += boostPower * boostSpeed;
			}

			//full ship rotation editable
			Vector3 eulerRot = this.transform.rotation.eulerAngles;

			// Maps the 0..360 Euler pitch into -180..180 so that comparisons and signs work, e.g.
			// 350 becomes -10 and 10 stays 10.
			float localEulerReal = (eulerRot.x >= 180f ? eulerRot.x - 360f : eulerRot.x);
			float localEuler = localEulerReal;
			
			//--start pitch

			//yaw from roll input
			if (roll != 0f)
			{
				float yawRotAccel = yawSpeed * roll * Time.deltaTime;
				eulerRot.y += yawRotAccel;
			}

			// Smooths the gyro pitch toward the previous frame's value (stored at the end of this
			// method), so a sudden tilt ramps in over several frames.
			pitch = Mathf.Lerp(lastPitchPower, pitch, Time.deltaTime);

			//pitch instantly handling
			float descAngle = 0;
			// Positive input is scaled by maxDescentAngle and negative input by maxClimbAngle,
			// e.g. pitch 0.5 with maxDescentAngle 30 requests 15 degrees.
			requestedPitch = pitch * (pitch > 0 ? maxDescentAngle : maxClimbAngle);
			// Remaining gap to the requested pitch. The step below snaps to the target when one
			// step would reach or pass this gap.
			pitchRecov = Mathf.Abs(requestedPitch - localEuler);

			bool increment = requestedPitch > localEuler;
			//pitch set
			if (localEuler != requestedPitch)
			{
				if(increment)
				{
					// descentSpeed and climbSpeed are applied as a fixed step per frame and are
					// not scaled by deltaTime.
					descAngle = descentSpeed;
				}
				else
				{
					descAngle = climbSpeed;
					descAngle *= -1;
				}

				float sEulX = localEuler + descAngle;

				// Prevents overshoot and oscillation, e.g. at 10 degrees with a request of 12 and
				// a step of 3, the gap is 2, so pitch is set to exactly 12.
				if (Mathf.Abs(descAngle) >= pitchRecov)
				{
					sEulX = requestedPitch;
				}

				eulerRot.x = sEulX;
			}

			//pitch recovery
			if (pitchRecovery == true && lockVerticalRotation == false && pitch == 0 )
			{
				float angleDelta = localEuler;
				float angleMag = Mathf.Abs(angleDelta);
				float angleMove = pitchRecoverySpeed * Time.deltaTime;
				if (angleMag != 0)
				{
					// A remaining angle smaller than one frame's move snaps to 0 instead of
					// crossing over level.
					if (angleMag < angleMove)
					{
						//minimum angle, pitch to zero
						eulerRot.x = 0;
					}
					else
					{
						eulerRot.x += angleDelta > 0 ? -angleMove : angleMove;
					}
				}
			}//recovery pitch end

			//--end pitch

			//--start roll

			eulerRot.z = Mathf.Lerp(lastRollDegree, roll * -maxTiltAngle, Time.deltaTime);			
			lastRollDegree = eulerRot.z;
			//--end roll

			Quaternion finalRot = Quaternion.Euler(eulerRot);
			// Moves along the new rotation, so a turn takes effect in the same frame.
			Vector3 newPosition = transform.position + finalRot * (Vector3.forward * speed * Time.deltaTime);

			//quick apply
			transform.position = newPosition;
			transform.rotation = finalRot;

			// Saved for the next frame's pitch smoothing.
			lastPitchPower = pitch;
		}//fn ClientMovement

		#endregion

		#region Propellers Methods
		private void InitPropellers()
		{
			if (propellerRenders.Length == 0)
			{
				return;
			}

			propellersMPB = new MaterialPropertyBlock();
			weaponsMPB = new MaterialPropertyBlock();

			propellerRenders[0].GetPropertyBlock(propellersMPB);
			weaponController.GetDefaultWeaponMPB(ref weaponsMPB);

			updateVisualPropellersState = () =>
			{
				//spin rate
				propellersMPB.SetFloat("_RotationMult", this.arePropellersBoosting == false ? propellersNormalSpinRate : propellersBoostSpinRate);

				//apply block
				UpdatePropellersMPB();
			};
			updateVisualPropellersState();
		}//fn InitPropellers

		private void InitHorizontalRudder()
		{
			if (horizontalRudder == null)
			{
				return;
			}

			horizontalRudderMPB = new MaterialPropertyBlock();
			horizontalRudder.GetPropertyBlock(horizontalRudderMPB);
			currentHorizontalTilt = 0;

			updateVisualHorizontalRudderState = () =>
			{
				horizontalRudderMPB.SetFloat("_Rotation", this.currentHorizontalTilt);
				horizontalRudder.SetPropertyBlock(horizontalRudderMPB);
			};
			updateVisualHorizontalRudderState();
		}//fn InitHorizontalRudder

		private void InitVerticalRudder()
		{
			if (verticalRudder == null)
			{
				return;
			}

			verticalRudderMPB = new MaterialPropertyBlock();
			verticalRudder.GetPropertyBlock(verticalRudderMPB);
			currentVerticalTilt = 0;

			updateVisualVerticalRudderState = () =>
			{
				verticalRudderMPB.SetFloat("_Rotation", this.currentVerticalTilt);
				verticalRudder.SetPropertyBlock(verticalRudderMPB);
			};
			updateVisualVerticalRudderState();
		}//fn InitVerticalRudder

		private void InitEngine()
		{
			if(engine == null)
			{
				Debug.LogError("[CLIENT][SHIP " + this.name + "] engine is missing!");
			}

			engineMPB = new MaterialPropertyBlock();
			engine.GetPropertyBlock(engineMPB);
			currentHeatPercentage = 0;
			requiredHeatPercentage = 0;

			updateVisualEngineState =() =>
			{
				engineMPB.SetFloat("_GlowPower",  engineGlowCurve.Evaluate(currentHeatPercentage));
				engineMPB.SetFloat("_GlowTintPower", engineTintGlowCurve.Evaluate(currentHeatPercentage));

				engine.SetPropertyBlock(engineMPB);
			};
			updateVisualEngineState();
		}//fn InitEngine

		private void UpdatePropellersMPB()
		{
			for (int i = propellerRenders.Length, n = 0; n < i; n++)
			{
				propellerRenders[n].SetPropertyBlock(propellersMPB);
			}//fn for
		}//fn UpdatePropellersMPB
		#endregion

		#region Match Making
		public bool DoesShipHaveMissileLauncher()
		{
			return weaponController.HasMissileLauncher;
		}//fn DoesShipHaveMissileLauncher
		#endregion

		#region Net Events
		public void RemoteHpUpdateMessage(ushort hpValue)
		{
			ModifyHP(hpValue);
		}//fn HpUpdateMessage

		protected override void ModifyHP(ushort newHP)
		{
			currentHPValue = newHP;
			// Float division, e.g. 50 of 200 HP gives 0.5.
			currentHpPercentage = (float)newHP / (float)maxHP;

			ShowDamageEffectBasedOnHp();

			if (isClientShip)
			{
				Controller<SoundController>.Instance.PlayPlayerDamageBGM(shipLevel, currentHpPercentage);
			}
		}//fn ModifyHP

		public void RemoteHeatUpdateMessage(ushort heatValue)
		{
			ModifyHeatPoints(heatValue);
		}//fn RemoteHeatUpdateMessage

		protected override void ModifyHeatPoints(ushort newHeatPoints)
		{
			currentHeatValue = newHeatPoints;
			// Clamped to 0..1, e.g. 150 heat with thermalMass 100 gives 1.
			requiredHeatPercentage = Mathf.Clamp((float)currentHeatValue / this.thermalMass, 0f, 1f);

			ShowOverheatEffectBasedOnHeatPercentage();
		}//fn ModifyHeatPoints

		public void RemoteBoostStatusMessage(bool isActive)
		{
			ChangedBoostMode(isActive);
		}//fn RemoteBoostStatusMessage

		public void SetPropellerBoostVisual(bool IsActive)
		{
			this.arePropellersBoosting = IsActive;
			this.updateVisualPropellersState();
		}//fn SetPropellerBoostVisual

		protected override void ChangedBoostMode(bool isActive)
		{
			//sync check
			if(this.isBoostActive == isActive)
			{
				return;
			}

			this.isBoostActive = isActive;

			ShowBoostingEffects(isActive);

			//-acceleration/deaccelartion
			if(this.isBoostActive)
			{
				// Stops the opposite ramp first. Otherwise both would write boostPower and inertia
				// every frame.
				if(boostDownCourotine != null)
				{
					StopCoroutine(boostDownCourotine);
				}
				boostUpCourotine = StartCoroutine(BoostUp());
			}
			else
			{
				if(boostUpCourotine != null)
				{
					StopCoroutine(boostUpCourotine);
				}
				boostDownCourotine = StartCoroutine(BoostDown());
			}
		}//ChangedBoostMode

		public void RemoteBoostOverheatStatusChange(bool isOverheated)
		{
			// Acts only on a real change, so UI and effects are not toggled twice.
			if(this.isBoostOverheated == isOverheated)
			{
				return;
			}

			this.isBoostOverheated = isOverheated;

			// Boost spin is removed whether overheat starts or ends, before overheat slows one
			// propeller.
			this.SetPropellerBoostVisual(false);

			//this will make force overheat display on
			this.ChangedOverheatMode(isOverheated);

			//this will show/hide edge overheat effect
			this.ShowBoostOverheatEffect();

			Controller<UIController>.Instance.BattleUI.OverheatRecoveryUI( isBoostOverheated );
		}//fn RemoteBoostOverheatStatusChange

		protected override void ChangedOverheatMode(bool isActive)
		{
			if (isActive)
			{
				// Overheat forces boost off before one propeller is slowed.
				this.ChangedBoostMode(false);
				this.DisableOneOfPropellers();
			}//fn if(isActive)
			else
			{
				updateVisualPropellersState();
			}//fn else isActive
		}//fn ChangedOverheatMode

		public void RemoteEnergySphereConsume(EnergySphereClient energySphere)
		{
			OpenCollectorMouth();
		}//fn RemoteEnergySphereConsume

		public void RemoteCannonReloadStateChange(bool isReloading)
		{
			this.isCannonReloading = isReloading;

			if(isReloading == false)
			{
				ShowCannonReady();
			}
		}//fn RemoteCannonReloadStateChange

		public void RemoteMissileReloadStateChange(bool isReloading)
		{
			this.isMissileReloading = isReloading;
		}//fn RemoteMissileReloadStateChange
		#endregion

		#region Pool Interface
		public override void OnAllocation()
		{
			base.OnAllocation();

			// Builds the property blocks and update delegates once per allocation. Until then, the
			// delegates are empty no-ops.
			InitPropellers();
			InitHorizontalRudder();
			InitVerticalRudder();
			InitEngine();
		}//fn OnAllocation

		public override void OnReserve(Transform parent, Vector3 position, Quaternion rotation)
		{
			// Coroutines from the previous use, such as boost, flash or mouth, must not run on the
			// reused ship.
			StopAllCoroutines();

			base.OnReserve(parent, position, rotation);

			// Starts the remote smoothing target at the spawn pose, so the ship does not slide
			// from its old position.
			glPos = position;
			glRot = rotation;

			isLodTickActive = true;
			// Every reserved ship starts as remote. MarkAsPlayerShip switches it to the local
			// player.
			isClientShip = false;

			ResetParameters();

			this.onLandCollision = null;
			isUpdateLock = false;

			//reset visual data to default
			this.updateVisualVerticalRudderState();
			this.updateVisualHorizontalRudderState();
			this.updateVisualPropellersState();
			this.updateVisualEngineState();

			//show respawn effect
			Controller<EffectsController>.Instance.ShowEffect(this.spawnEffect, this.transform, null);
		}//fn OnReserve

		public override void OnRelease()
		{
			// Effects are stopped before the base release so that none stays attached to a pooled
			// object.
			ResetAllVisuals();

			base.OnRelease();
		}//fn OnRelease
		#endregion

		#region Settings Proxy
		public void OverwriteParametersData(ushort newMaxHp, ushort newThermalMass)
		{
			this.maxHP = newMaxHp;
			this.thermalMass = newThermalMass;
		}//fn OverwriteParametersData
		#endregion

		#region Accessors
		public Vector3 CameraDisplacement
		{
			get { return cameraDisplacement; }
		}//fn CameraDisplacement

		public bool RequiresLookAt
		{
			get { return requiresLookAt; }
		}//fn RequiresLookAt
		#endregion

		#region Effects Controls
		private void ShowDamageEffectBasedOnHp()
		{
			// The heavy threshold is checked first because it is the lower one: at 0.3 only heavy
			// shows, at 0.6 only light, and above 0.7 neither.
			if (currentHpPercentage <= showHeavyDamageEffectIfHpBelowPercent)
			{
				//stop light damage effect if exist
				if (currentLightDamageEffect != null)
				{
					currentLightDamageEffect.Stop();
					currentLightDamageEffect = null;
				}

				//run heavy damage effect if not exist
				if(currentHeavyDamageEffect == null || currentHeavyDamageEffect.IsStopping)
				{
					currentHeavyDamageEffect = Controller<EffectsController>.Instance.ShowEffect(this.heavyDamageEffect, this.transform, this.transform);
				}
			}
			else if(currentHpPercentage <= showMediumDamageEffectIfHpBelowPercent)
			{
				//stop heavy damage effect if exist
				if (currentHeavyDamageEffect != null)
				{
				currentHeavyDamageEffect.Stop();
				currentHeavyDamageEffect = null;
				}

				//run light damage effect if not exist
				if(currentLightDamageEffect == null || currentLightDamageEffect.IsStopping)
				{
					currentLightDamageEffect = Controller<EffectsController>.Instance.ShowEffect(this.mediumDamageEffect, this.transform, this.transform);
				}
			}
			else
			{
				//kill all damage state effects
				if (currentLightDamageEffect != null)
				{
					currentLightDamageEffect.Stop();
					currentLightDamageEffect = null;
				}

				if (currentHeavyDamageEffect != null)
				{
					currentHeavyDamageEffect.Stop();
					currentHeavyDamageEffect = null;
				}
			}
		}//fn ShowHpBasedEffect

		private void ShowOverheatEffectBasedOnHeatPercentage()
		{
			bool prevState = isOverheating;

			if (currentHeatPercentage >= showOverheatingEffectAfterHeat)
			{
				isOverheating = true; 

				//run overheating effect effect if not exist
				if (currentOverheatingEffect == null || currentOverheatingEffect.IsStopping)
				{
					currentOverheatingEffect = Controller<EffectsController>.Instance.ShowEffect(this.overheatingEffect, this.transform, this.transform);
				}
			}
			else
			{
				isOverheating = false; 

				//kill overheating effect
				if (currentOverheatingEffect != null)
				{
					currentOverheatingEffect.Stop();
					currentOverheatingEffect = null;
				}
			}

			//only client need above VFX/SE dispaly/hide but we need to check overheating state on both sides
			if(isClientShip && prevState != isOverheating)
			{
				Controller<SoundController>.Instance.PlayOverheatingSE(isOverheating);
			}
		}//fn ShowOverheatEffectBasedOnHeatPercentage

		/// <summary>
		/// Disable one of the random propellers
		/// </summary>
		private void DisableOneOfPropellers()
		{
			int pI = propellerRenders.Length;
			int selected = UnityEngine.Random.Range(0, pI);

			// Sets one random propeller to a third of the normal spin. The block is shared, so the
			// next updateVisualPropellersState call overwrites this value for every propeller.
			propellersMPB.SetFloat("_RotationMult", this.propellersNormalSpinRate / 3);
			this.propellerRenders[selected].SetPropertyBlock(propellersMPB);
		}//fn DisableOneOfPropellers

		private void ShowBoostOverheatEffect()
		{
			if(this.isBoostOverheated)
			{
				//in every situation we need to display boost overheat effect effect
				//and hide all overheat/overheated visuals if exist
				
				//stop overheated effect
				if(currentOverheatingEffect != null)
				{
					currentOverheatingEffect.Stop();
					currentOverheatingEffect = null;
				}

				//run overheated effect if not exist
				if(currentOverheatedEffect == null || currentOverheatedEffect.IsStopping)
				{
					currentOverheatedEffect = Controller<EffectsController>.Instance.ShowEffect(this.overheatedEffect, this.transform, this.transform);
				}
			}
			else
			{
				//stop overheated effect
				if (currentOverheatedEffect != null)
				{
					currentOverheatedEffect.Stop();
					currentOverheatedEffect = null;
				}
			}
		}//fn ShowBoostOverheatEffect

		private void OpenCollectorMouth()
		{
			// Starting a coroutine on an inactive object is not allowed in Unity, so consumption
			// on an inactive object is ignored.
			if(mouthAnimator == null || !gameObject.activeSelf)
			{
				return;
			}


			bool isMouthAlreadyOpened = mouthAnimator.GetBool("isMouthOpen");

			//play open sequence if it  was closed
			if(isMouthAlreadyOpened == false)
			{
				mouthAnimator.SetBool("isMouthOpen", true);
			}

			//always reset timer close state on re-consume
			if(mouthCloseTimer != null)
			{
				StopCoroutine(mouthCloseTimer);
			}

			// Each consume restarts the 2 second timer, so the mouth stays open while spheres keep
			// arriving.
			mouthCloseTimer = StartCoroutine( MouthTimerCoroutine() );
		}//fn OpenCollectorMouth (repackged with courotine)

		private IEnumerator MouthTimerCoroutine()
		{
			// Uses real time, so it is unaffected by Time.timeScale.
			yield return new WaitForSecondsRealtime(2);
			this.mouthAnimator.SetBool("isMouthOpen", false);
		}//fn MouthTimerCoroutine

		public void ShowBoostingEffects(bool isOn)
		{
			// Boost visuals are suppressed on a destroyed ship so they cannot return after the
			// explosion.
			if(isDestroyed)
			{
				//ignore this request on destroyed ship
				return;
			}

			if (isOn)
			{
				// The boost effect is restarted on every enable, not reused.
				if (currentBoostingEffect != null)
				{
					currentBoostingEffect.Stop();
				}
				currentBoostingEffect = Controller<EffectsController>.Instance.ShowEffect(boostingEffect, this.transform, this.transform);
			}
			else if(currentBoostingEffect != null)
			{
				currentBoostingEffect.Stop();
				currentBoostingEffect = null;
			}
		}//fn ShowBoostingEffects
		#endregion

		#region Custom Explosion
		public void ShowVisualExplosion()
		{
			if(isClientShip)
			{
				// The player's HP UI is shown as 0 as soon as the explosion starts.
				Controller<UIController>.Instance.BattleUI.ClientShipHPGotUpdated(0);
			}


			// Set before resetting visuals so that later boost requests are ignored.
			isDestroyed = true;
			ESShipExplosionEffect cr = Controller<EffectsController>.Instance.ShowEffect(this.explosionEffect, this.transform, null) as ESShipExplosionEffect;

			ResetAllVisuals();

			// With an explosion effect, the ship falls under physics and the effect drives
			// removal. Without one, the ship is released at once.
			if (cr != null)
			{
				cr.SetShip(this);

				//still use bouncing explosion algorithim
				body.useGravity = true;
				body.isKinematic = false;

				// The impulse scales with forward speed, e.g. speed 20 gives 100, so faster ships
				// are thrown further.
				body.AddForce(transform.forward * this.forwardSpeed * 5f, ForceMode.Impulse);
				body.AddTorque((transform.forward) * UnityEngine.Random.Range(1f, 5f), ForceMode.Impulse);
			}
			else
			{
				this.VisualRelease();
			}
		}//fn ShowVisualExplosion

		public void VisualRelease()
		{
			//remove ship, but dont want to remove hitzones yet to prevent error if update loop still have pending hz transforms
			//Remove cb will do it 

			if(isClientShip)
			{
				Controller<SoundController>.Instance.PlayPlayerShipExplosion(shipLevel);

				//ultimate close up to death :O
				Controller<CameraController>.Instance.Stop();

				//display lobby UI with delay after ship explosions is completed
				Controller<UIController>.Instance.DelayReturnToLobby();
			}
			else
			{
				Controller<SoundController>.Instance.PlayEnemyShipExplosion(shipLevel, transform.position);
			}


			//camera shake
			if (Controller<CameraController>.Instance != null)
			{
				float dist = Vector3.Distance(Controller<CameraController>.Instance.ActiveCamera.transform.position, transform.position);
				// Camera shake is applied only within 60 units of the active camera.
				if (dist < 60)
				{
					//due to performance this will only applied for 
					//-player ship destruction
					//-enemy ship destruction that is really near by
					//-and locked enemy targeted ship
					Controller<CameraController>.Instance.Shake();
				}
			}


			// Removal comes last, after sounds and camera handling that still read this ship's
			// position.
			base.Remove(true);
		}//fn VisualRelease


		#endregion

		#region Cannons and Effect
		public void ShowCannonReady()
		{
			Controller<EffectsController>.Instance.ShowEffect(cannonReadyEffect, this.transform, this.transform);
		}//fn ShowCannonReady

		public float ShowCannonShoot(ESShipClient target, byte weaponIndex, byte hitzoneIndex, bool isHit, bool isPlayerShoot, bool isAimedAtPlayer)
		{
			ESProjectile proj = Controller<EffectsController>.Instance.ShowEffect(cannonProjectile, weaponController.GetWeaponGlobalPosition(weaponIndex)) as ESProjectile;
			ESEffect cShoot = Controller<EffectsController>.Instance.ShowEffect(cannonShootEffect, weaponController.GetWeaponGlobalPosition(weaponIndex), weaponController.GetWeaponGlobalRotation(weaponIndex));

			if (cShoot != null)
			{
				cShoot.AssignAction(
					() =>
					{
						//update effect to latest pos/rot only if its turned on
						cShoot.transform.position = weaponController.GetWeaponGlobalPosition(weaponIndex);
						// The muzzle effect follows the weapon and keeps facing the target while
						// it plays.
						cShoot.transform.LookAt(target.transform);
					}
				);
			}

			if (proj != null)
			{
				ESHitzone hit = target.GetHitzoneByIndex(hitzoneIndex);

				if (isPlayerShoot)
				{
					proj.MarkAsPlayerProjectile();
				}
				if(isAimedAtPlayer)
				{
					proj.MarkAsAimedAtPlayer();
				}

				proj.Shoot(target, hit, isHit);
				// Returns the weapon-to-hitzone distance, or 0 when no projectile was created.
				return Vector3.Distance(weaponController.GetWeaponGlobalPosition(weaponIndex), hit.GetGlobalPosition());
			}

			return 0;
		}//fn ShowCannonShoot

		public void RotateWeaponTowardsTarget(Vector3 targetPosition, byte weaponIndex)
		{
			// Weapons stop turning once the ship is destroyed.
			if (this.isDestroyed == true)
			{
				return;
			}

			weaponController.RotateWeaponTowardsTarget(targetPosition, weaponIndex);
		}//fn RotateWeaponTowardsTarget
		#endregion
	
		#region Reusable
		private void ResetAllVisuals()
		{
			if (currentOverheatingEffect != null)
			{
				currentOverheatingEffect.Stop();
				currentOverheatingEffect = null;
			}

			if (currentOverheatedEffect != null)
			{
				currentOverheatedEffect.Stop();
				currentOverheatedEffect = null;
			}

			if (currentLightDamageEffect != null)
			{
				currentLightDamageEffect.Stop();
				currentLightDamageEffect = null;
			}

			if (currentHeavyDamageEffect != null)
			{
				currentHeavyDamageEffect.Stop();
				currentHeavyDamageEffect = null;
			}

			if (currentBoostingEffect != null)
			{
				currentBoostingEffect.Stop();
				currentBoostingEffect = null;
			}

			ResetSounds();
			
		}//fn ResetAllVisuals

		private void ResetSounds()
		{
			if (isClientShip)
			{
				// The overheating loop is stopped only on the local player, the only ship that
				// starts it.
				Controller<SoundController>.Instance.PlayOverheatingSE(false);
			}
		}//fn ResetSounds

		#endregion
	}//fn ESShipClient
}//fn 
