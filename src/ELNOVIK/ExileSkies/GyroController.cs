/*
 * Turns device gravity into two normalised steering axes for the singleton controller. Initialize
 * turns on the gyroscope if the device has one and configures both ControlInputRange instances
 * from serialized values. After Enable, Update reads gravity z and x into rawX and rawY each
 * frame, maps them through the ranges and zeroes any direction blocked by the disable flags.
 * CenterVerticalValue re-centres the vertical axis on the current tilt. Disable stops sampling and
 * clears the raw values, but X and Y keep their last output.
 */
using System;
using UnityEngine;

namespace ELNOVIK.ExileSkies {
	[Serializable]
	public sealed class GyroController : Controller<GyroController>
	{
		public bool disableRight;

		public bool disableLeft;

		public bool disableUp;

		public bool disableDown;

		/// <summary>
		/// Gates Update; while false, x and y are not recomputed from the sensor.
		/// </summary>
		private bool isActivated;

		[NonSerialized]
		private Gyroscope gyro;

		[NonSerialized]
		private float x;

		[NonSerialized]
		private float rawX;

		[NonSerialized]
		private float y;

		[NonSerialized]
		private float rawY;

		[SerializeField]
		private float xCenterValue;

		[SerializeField]
		private float xLeftInputRange;

		[SerializeField]
		private float xRightInputRange;

		[SerializeField]
		private float xLeftDeadZone;

		[SerializeField]
		private float xRightDeadZone;

		[SerializeField]
		private float zCenterValue;

		[SerializeField]
		private float zLeftInputRange;

		[SerializeField]
		private float zRightInputRange;

		[SerializeField]
		private float zLeftDeadZone;

		[SerializeField]
		private float zRightDeadZone;

		private readonly ControlInputRange xRange = new ControlInputRange();

		private readonly ControlInputRange yRange = new ControlInputRange();

		public ControlInputRange XRange {
			get { return xRange; }
		}

		public ControlInputRange YRange {
			get { return yRange; }
		}

		public bool IsActivated {
			get { return isActivated; }
		}

		public float X {
			get { return x; }
		}

		public float RawX {
			get { return rawX; }
		}

		public float Y {
			get { return y; }
		}

		public float RawY {
			get { return rawY; }
		}

		public float XCenterValue {
			get { return xCenterValue; }
		}

		public float XLeftInputRange {
			get { return xLeftInputRange; }
		}

		public float XRightInputRange {
			get { return xRightInputRange; }
		}

		public float XLeftDeadZone {
			get { return xLeftDeadZone; }
		}

		public float XRightDeadZone {
			get { return xRightDeadZone; }
		}

		public float ZCenterValue {
			get { return zCenterValue; }
		}

		public float ZLeftInputRange {
			get { return zLeftInputRange; }
		}

		public float ZRightInputRange {
			get { return zRightInputRange; }
		}

		public float ZLeftDeadZone {
			get { return zLeftDeadZone; }
		}

		public float ZRightDeadZone {
			get { return zRightDeadZone; }
		}

		public void Initialize()
		{
			// Stops the screen from dimming or sleeping while tilt input is in use.
			Screen.sleepTimeout = SleepTimeout.NeverSleep;

			if (SystemInfo.supportsGyroscope) {
				gyro = Input.gyro;
				Input.gyro.enabled = true;
			}

			// The serialized names cross over here. xRange feeds X from gravity z and is set from
			// the z fields; yRange feeds Y from gravity x and is set from the x fields.
			xRange.Set(zCenterValue, zLeftInputRange, zLeftDeadZone, zRightInputRange, zRightDeadZone);
			yRange.Set(xCenterValue, xLeftInputRange, xLeftDeadZone, xRightInputRange, xRightDeadZone);
		}

		public void Enable()
		{
			isActivated = true;
			CenterVerticalValue();
			// -rawX is the vertical center that CenterVerticalValue has just stored. It is handed
			// to analytics as the starting tilt.
			Controller<ESAnalytics>.Instance.gyroStartX = -rawX;
		}

		public void Disable()
		{
			isActivated = false;
			rawX = 0f;
			rawY = 0f;
		}

		private void Update()
		{
			if (!isActivated) {
				return;
			}

			// Without a gyroscope, rawX and rawY keep their last values (zero at start or after
			// Disable), so the outputs stay constant.
			if (gyro != null) {
				rawX = gyro.gravity.z;
				rawY = gyro.gravity.x;
			}

			// The vertical reading is negated before mapping, which matches the center stored as
			// -rawX.
			x = xRange.GetValueRange(-rawX);
			y = yRange.GetValueRange(rawY);

			// block yaw rotation
			if ((disableLeft && y < 0f) || (disableRight && y > 0f)) {
				y = 0f;
			}

			// block pitch rotation
			if ((disableUp && x < 0f) || (disableDown && x > 0f)) {
				x = 0f;
			}
		}

		public void CenterVerticalValue()
		{
			if (gyro != null) {
				rawX = gyro.gravity.z;
			}

			zCenterValue = -rawX;

			// Only the vertical center moves; the spans and dead zones stay as configured. X is
			// therefore 0 right afterwards, since the value equals the center.
			xRange.Set(-rawX, zLeftInputRange, zLeftDeadZone, zRightInputRange, zRightDeadZone);
			x = xRange.GetValueRange(-rawX);

			// Both pitch locks are cleared below and restored 0.1 s later by the methods invoked
			// by name. Pitch is unblocked during that gap, and the strings must match those method
			// names.
			if (disableUp) {
				Invoke("DelayLockUpGyro", 0.1f);
			}

			if (disableDown) {
				Invoke("DelayLockDownGyro", 0.1f);
			}

			disableUp = false;
			disableDown = false;
		}

		private void DelayLockUpGyro()
		{
			disableUp = true;
		}

		private void DelayLockDownGyro()
		{
			disableDown = true;
		}

		private void OnApplicationPause(bool pauseStatus)
		{
			if (SystemInfo.supportsGyroscope) {
				// Suspends the sensor while the app is paused and re-enables it on resume.
				Input.gyro.enabled = !pauseStatus;
			}
		}

		public void FeedForcedGyroData()
		{
			// Deactivating stops Update from overwriting the values fed here. The random vertical
			// sample is negated as in Update, and the disable flags are not applied.
			isActivated = false;

			x = xRange.GetValueRange(-UnityEngine.Random.Range(-0.65f, 0.65f));
			y = yRange.GetValueRange(UnityEngine.Random.Range(-0.4f, 0.4f));
		}
	}
}
