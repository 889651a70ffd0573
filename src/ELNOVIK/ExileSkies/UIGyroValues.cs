/*
 * Debug readout showing the gyro controller's raw and normalised values each frame. It stays idle
 * if no GyroController instance existed at Awake.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ELNOVIK.ExileSkies
{
	public sealed class UIGyroValues : MonoBehaviour
	{
		public Text xValueLabel;

		public Text yValueLabel;

		public Text zValueLabel;

		public bool isActive;

		private GyroController ctrl;

		private void Awake()
		{
			ctrl = GyroController.Instance;

			if (ctrl != null) {
				isActive = true;
			}
		}

		private void Update()
		{
			if (!isActive) {
				return;
			}

			// Roll shows the horizontal (Y) axis and Vert the vertical (X) axis; the middle label
			// always shows zero.
			xValueLabel.text = string.Format("Roll: {0:0.00} ({1:0.00})", ctrl.RawY, ctrl.Y);
			yValueLabel.text = string.Format("Y: {0:0.000}", 0f);
			zValueLabel.text = string.Format("Vert: {0:0.00} ({1:0.00})", ctrl.RawX, ctrl.X);
		}
	}
}
