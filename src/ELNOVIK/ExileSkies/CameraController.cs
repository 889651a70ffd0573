/*
 * Drives a third-person orbit camera around a ship. SetTarget binds the ship, then FollowTick runs
 * each frame to move this rig to the given pose and orbit the child camera by swipe pitch, swipe
 * yaw and gyro roll. OnSwipeBegin and OnSwipeEnd only toggle isSwiping; FollowTick itself reads
 * the pointer position and turns each frame's movement into clamped swipe power, which builds up
 * angle offsets, and horizontal power keeps coasting to zero after release. A quick pair of taps
 * calls ResetHorizontalSwipe, which eases the orbit back to centre over half a second and fires a
 * one-shot callback. Shake, boost and splash are animator parameters only.
 */
namespace ELNOVIK.ExileSkies {
	using UnityEngine;

	public sealed class CameraController : Controller<CameraController> {
		[SerializeField] private Animator  cameraAnimator;
		[SerializeField] private float     followLerpMultiplier   = 1.0f;
		[SerializeField] private float     rotationYawLerpMultiplier = 1.0f;
		[SerializeField] private float     rotationRollLerpMultiplier = 1.0f;
		[SerializeField] private float     maximumVerticalRotationAngle = 90.0f;
		[SerializeField] private float     maximumRollAngle = 90.0f;
		/// <summary>
		/// Per-axis smoothing rates, used only while swipeLerp is on. Each frame the applied angle
		/// moves delta time times this rate of the way to its target, so a larger value returns
		/// faster.
		/// </summary>
		[SerializeField, Range(0.1f, 50)]   private float     xSwipeSmoothing = 1.0f;
		[SerializeField, Range(0.1f, 50)]   private float     ySwipeSmoothing = 1.0f;
		[SerializeField, Range(0.1f, 50)]   private float     zSwipeSmoothing = 1.0f;
		/// <summary>
		/// Accumulated yaw offset in degrees from swiping. It is serialized, so an inspector value
		/// becomes the starting offset.
		/// </summary>
		[SerializeField] private float     swipeHorizontalAngleDisplacement;
		/// <summary>
		/// Accumulated pitch offset in degrees, clamped to ±90 on every FollowTick.
		/// </summary>
		[SerializeField] private float     swipeVerticalAngleDisplacement;
		[SerializeField] private float     swipeMultiplier = 0.1f;
		/// <summary>
		/// Amount horizontal power loses per frame after release. With power 10 and stepping 2, the
		/// yaw keeps turning by 8, 6, 4 and 2 degrees, 20 more in all.
		/// </summary>
		[SerializeField] private float     swipeInertiaStepping = 2.0f;
		/// <summary>
		/// Caps swipe power in either direction, which bounds how many degrees a single frame can
		/// add.
		/// </summary>
		[SerializeField] private float     swipeMaxInertia = 125.0f;
		[SerializeField] private float     climbRotationMultiplier = 1.0f;
		[SerializeField] private float     descentRotationMultiplier = 1.0f;
		
		private float         elapsingTime;
		
		/// <summary>
		/// Angles actually applied this frame. They equal the targets except while swipeLerp eases
		/// them toward the targets.
		/// </summary>
		private float   xlRot;
		private float   ylRot;
		private float   zlRot;
		/// <summary>
		/// True only for the half second after ResetHorizontalSwipe, so the return to centre is
		/// eased instead of instant.
		/// </summary>
		private bool    swipeLerp;
		private bool    isSwiping;
		private float   touchBeginTime;
		private int     tapCount;
		private float   horSwipePower;
		private float   verSwipePower;
		private Vector3 lastTouch = Vector3.zero;
		
		private Transform     lookAtTarget;
		private ESShipClient  ship;

		private Camera        activeCamera;
		[SerializeField] private  Transform       aPoint;

		/// <summary>
		/// Extra roll in degrees, added straight into the roll angle each frame.
		/// </summary>
		public float          shakeValue;
		public bool           disableVerticalSwipe;
		public bool           disableHorizontalSwipe;
		public bool           disableDoubleTap;

		
		/// <summary>
		/// Snaps the rig to the ship's pose and clears the swipe offsets before the first
		/// FollowTick. ResetHorizontalSwipe runs before the callback is cleared, so a pending
		/// onScreenSwipeCenter fires here unless double tap is disabled. Setting swipeLerp to false
		/// afterwards makes this reset instant rather than eased.
		/// </summary>
		public void SetTarget(ESShipClient target) {
			this.ship = target;
			this.lookAtTarget = target.transform;
			
			transform.position = this.lookAtTarget.position;
			transform.forward = this.lookAtTarget.forward;
			
			// The camera is looked up once and cached; FollowTick depends on it being set.
			if(activeCamera == null)
				activeCamera = GetComponentInChildren<Camera>();

			ResetHorizontalSwipe();
			if(this.ship.RequiresLookAt)
				activeCamera.transform.LookAt(lookAtTarget);
			
			swipeLerp = false;
			
			onScreenSwipeCenter = null;
		}
		
		/// <summary>
		/// Drops the target and parks the rig at a fixed overview pose, with the camera centred on
		/// the rig.
		/// </summary>
		public void Unset() {
			lookAtTarget = null;
			this.ship = null;
			
			if(activeCamera != null) {
				activeCamera.transform.localRotation = Quaternion.identity;
				activeCamera.transform.localPosition = Vector3.zero;
			}
			
			transform.position = new Vector3(0,350,-490);
			transform.rotation = Quaternion.Euler(20, -25, 0);

			onScreenSwipeCenter = null;
		}
		
		/// <summary>
		/// Clears only the references and leaves the rig and camera where they are, unlike Unset.
		/// </summary>
		public void Stop() {
			lookAtTarget = null;
			this.ship = null;
		}
		
		public void Shake() {
			cameraAnimator.SetTrigger("Shake");
		}
		
		public void SmallShake() {
			cameraAnimator.SetTrigger("SmallShake");
		}
		
		public void Splash() {
			cameraAnimator.SetTrigger("Splash");			
		}

		public Animator CameraAnimator 			{ get { return this.cameraAnimator; } }
		public void Boost(bool isBoosting) {
			cameraAnimator.SetBool("isBoosting", isBoosting);
		}
		
		public void LookAtMode() {
			if(lookAtTarget != null)
				activeCamera.transform.LookAt(lookAtTarget);
		}
		
		public Transform LookAtTarget 			{ get { return this.lookAtTarget; } }
		public ESShipClient Ship				{ get { return this.ship; } }
		
		public float FollowLerpMultiplier		{ get { return this.followLerpMultiplier; } }
		public float RotationYawLerpMultiplier	{ get { return this.rotationYawLerpMultiplier; } }
		public float RotationRollLerpMultiplier	{ get { return this.rotationRollLerpMultiplier; } }
		public float MaximumVerticalRotationAngle	{ get { return this.maximumVerticalRotationAngle; } }
		public float MaximumRollAngle									{ get { return this.maximumRollAngle; } }
		
		public float XSwipeSmoothing            { get { return this.xSwipeSmoothing; } }
		public float YSwipeSmoothing            { get { return this.ySwipeSmoothing; } }
		public float ZSwipeSmoothing            { get { return this.zSwipeSmoothing; } }
		
		public float SwipeHorizontalAngleDisplacement    { get { return this.swipeHorizontalAngleDisplacement; } }
		public float SwipeVerticalAngleDisplacement      { get { return this.swipeVerticalAngleDisplacement; } }
		
		public float SwipeMultiplier                    { get { return this.swipeMultiplier; } }
		public float SwipeInertiaStepping               { get { return this.swipeInertiaStepping; } }
		public float SwipeMaxInertia                    { get { return this.swipeMaxInertia; } }

		public Camera ActiveCamera                          { get { return this.activeCamera; } }
		public Transform APoint								{ get { return this.aPoint; } }

		/// <summary>
		/// The setters clamp to the range 0.1 to 10, so assigning 0 stores 0.1.
		/// </summary>
		public float ClimbRotationMultiplier { get { return climbRotationMultiplier; } set { climbRotationMultiplier = Mathf.Clamp(value, 0.1f, 10f); } }
		public float DescentRotationMultiplier { get { return descentRotationMultiplier; } set { descentRotationMultiplier = Mathf.Clamp(value, 0.1f, 10f); } }
		
		/// <summary>
		/// Must be called after SetTarget, because it uses ship and activeCamera without null
		/// checks.
		/// </summary>
		public void FollowTick(Vector3 targetPosition, Quaternion targetRotation) {
			elapsingTime += Time.deltaTime;
			
			var xRot = 0f;
			var yRot = 0f;
			
			// While swiping, only the dominant axis of this frame's pointer movement counts. That
			// axis must also pass a dead zone of 2 px horizontally or 2.5 px vertically; otherwise
			// its power drops to 0.
			if(isSwiping) {
				Vector3 vTouch = Input.mousePosition;
				
				var xDiff = (vTouch.x - lastTouch.x);
				
				if(disableHorizontalSwipe)
					xDiff = 0;

				var yDiff =  (vTouch.y - lastTouch.y);
				
				if(disableVerticalSwipe)
					yDiff = 0;
				
				var xSwipe = Mathf.Abs(xDiff);
				var ySwipe = Mathf.Abs(yDiff);
				
				if(xSwipe > ySwipe) {
					if(xSwipe > 2f) {
						var force = xDiff * swipeMultiplier;

						// A drag that reverses the current direction sets power to zero for one
						// frame instead of braking gradually. Example: xDiff 30 with multiplier
						// 0.1 gives force 3. Starting from power 0, the yaw offset grows by 3 this
						// frame, and by 6 next frame if the drag continues at the same rate.
						if((horSwipePower < 0 && force > 0) || (horSwipePower > 0 && force < 0))
							horSwipePower = 0;
						else
							horSwipePower += force;
						
						horSwipePower = Mathf.Clamp(horSwipePower, -this.swipeMaxInertia, this.swipeMaxInertia);
						this.swipeHorizontalAngleDisplacement += horSwipePower;
					}
					else {
						horSwipePower = 0;
					}
				}
				else if(ySwipe > 2.5f) {
					// Vertical force is also scaled by the application's YInvert value before it
					// builds power.
					var force = yDiff * ApplicationController.YInvert * swipeMultiplier;

					if((verSwipePower < 0 && force > 0) || (verSwipePower > 0 && force < 0))
						verSwipePower = 0;
					else
						verSwipePower += force;
					
					verSwipePower = Mathf.Clamp(verSwipePower, -this.swipeMaxInertia, this.swipeMaxInertia);
					this.swipeVerticalAngleDisplacement += verSwipePower;
				}
				else {
					verSwipePower = 0;
				}
				
				lastTouch = vTouch;
			}
			else if(horSwipePower != 0) {
				if(horSwipePower > 0) {
					horSwipePower -= this.swipeInertiaStepping;
					
					if(horSwipePower <= 0)
						horSwipePower = 0;
				}
				else {
					horSwipePower += this.swipeInertiaStepping;
					
					if(horSwipePower >= 0)
						horSwipePower = 0;
				}
				
				swipeHorizontalAngleDisplacement += horSwipePower;
				
				// Wraps the yaw offset by one full turn once it passes ±360, so 370 becomes 10.
				// This wrap happens only while coasting.
				if(Mathf.Abs(swipeHorizontalAngleDisplacement) > 360) {
					swipeHorizontalAngleDisplacement -= swipeHorizontalAngleDisplacement > 0 ? 360 : -360;
				}
			}
			
			swipeVerticalAngleDisplacement = Mathf.Clamp(swipeVerticalAngleDisplacement, -90f, 90f);

			yRot += swipeHorizontalAngleDisplacement;
			xRot += swipeVerticalAngleDisplacement;

			// Roll target: the gyro's RawY reading times the negative maximum roll angle, plus
			// shakeValue.
			var zRot = GyroController.Instance.RawY * -this.maximumRollAngle + shakeValue;
				
			this.transform.position = targetPosition;
			// The rig copies the target position exactly but turns toward targetRotation
			// gradually, by 1.5 times delta time per frame.
			this.transform.rotation = Quaternion.Slerp(this.transform.rotation, targetRotation, Time.deltaTime * 1.5f);
			
			var tPos = transform.position;

			var acTransform = activeCamera.transform;
			// Yaw pivot: the rig's horizontal position at the camera's height, so yaw orbits
			// around a vertical axis through the rig.
			Vector3 lookPoint = new Vector3(tPos.x, acTransform.position.y, tPos.z);
			
			// The camera's local pose is reset every frame before the orbit rotations.
			// RotateAround therefore applies the full angles afresh instead of stacking them on
			// last frame's result.
			acTransform.localPosition = ship.CameraDisplacement;

			acTransform.localRotation = Quaternion.identity;
			
			if(this.ship.RequiresLookAt)
				activeCamera.transform.LookAt(lookAtTarget);
			
			// The right axis is captured before any orbit rotation, so pitch uses the right axis
			// of the unrotated camera.
			var side = acTransform.right;
			
			if(swipeLerp) {
				xlRot = Mathf.Lerp(xlRot, xRot, Time.deltaTime * xSwipeSmoothing);
				ylRot = Mathf.Lerp(ylRot, yRot, Time.deltaTime * ySwipeSmoothing);
				zlRot = Mathf.Lerp(zlRot, zRot, Time.deltaTime * zSwipeSmoothing);
			}
			else {
				xlRot = xRot;
				ylRot = yRot;
				zlRot = zRot;
			}
			
			// Order matters: pitch about the rig position, then yaw about world up, then roll
			// about the camera's own forward axis as it stands after the first two moves.
			acTransform.RotateAround(tPos, side, xlRot);
			acTransform.RotateAround(lookPoint, Vector3.up, ylRot);
			acTransform.RotateAround(this.transform.position, acTransform.forward, zlRot);
		}

		public void OnSwipeBegin() {
			lastTouch = Input.mousePosition;
			isSwiping = true;
			swipeLerp = false;
			horSwipePower = 0;
			verSwipePower = 0;
			
			this.touchBeginTime = this.elapsingTime;
		}
		
		public void OnSwipeDrag() {
			
		}
		
		/// <summary>
		/// A touch shorter than 0.125 s counts as a tap. A second consecutive tap resets the orbit
		/// and counts a centring; any longer swipe clears the tap count and counts a swipe.
		/// </summary>
		public void OnSwipeEnd() {
			isSwiping = false;
			
			var timeDiff = elapsingTime - this.touchBeginTime;
			
			if(timeDiff < 0.125f) {  // Double tap
				tapCount++;

				if(tapCount == 1) {

				}
				else if(tapCount > 1) {
					tapCount = 0;
					ResetHorizontalSwipe();
					Controller<ESAnalytics>.Instance.swipeCenters++;
				}
			}
			else {
				tapCount = 0;
				Controller<ESAnalytics>.Instance.swipesCount++;
			}
		}
		
		private void TurnOffLerp() {
			swipeLerp = false;
		}
		
		/// <summary>
		/// Centres the orbit toward the nearest full turn so the eased return takes the short way:
		/// 270 becomes 360, -200 becomes -360, and 100 becomes 0. Pitch goes to 0, easing runs for
		/// 0.5 s until TurnOffLerp, and the one-shot callback fires once.
		/// </summary>
		public void ResetHorizontalSwipe() {
			if(disableDoubleTap)
				return;

			var sign = swipeHorizontalAngleDisplacement < 0 ? -1 : 1; 
			this.swipeHorizontalAngleDisplacement = Mathf.Abs(swipeHorizontalAngleDisplacement) > 180 ? sign * 360f : 0f;
			this.swipeVerticalAngleDisplacement = 0;
			
			swipeLerp = true;
			
			Invoke("TurnOffLerp", 0.5f);
			
			if(onScreenSwipeCenter != null) {
				onScreenSwipeCenter();
				onScreenSwipeCenter = null;
			}
		}

		/// <summary>
		/// One-shot callback, run by the next ResetHorizontalSwipe that is not skipped and then
		/// cleared. SetTarget and Unset also clear it.
		/// </summary>
		[System.NonSerialized] public System.Action onScreenSwipeCenter;
	}
}
