/*
 * Maps a raw axis reading onto -1..1 around a configurable center, with a separate span and dead
 * zone on each side. Set precomputes the outer edges, the dead-zone edges and the live span
 * between them. GetValueRange then sorts a value against these, so Set must run first for its
 * output to mean anything.
 */
using UnityEngine;

namespace ELNOVIK.ExileSkies
{
	public sealed class ControlInputRange
	{
		private float centerValue;

		private float leftEdgeValue;

		private float leftDeadZoneEdge;

		private float rightEdgeValue;

		private float rightDeadZoneEdge;

		private float realLeftRange;

		private float realRightRange;

		/// <summary>
		/// Dead-zone fractions are clamped to 0..1 so a dead edge never lies beyond its outer edge;
		/// the spans and center are stored as given.
		/// </summary>
		public void Set(float center, float leftRange, float leftDeadRange, float rightRange, float rightDeadRange)
		{
			leftDeadRange = Mathf.Clamp(leftDeadRange, 0f, 1f);
			rightDeadRange = Mathf.Clamp(rightDeadRange, 0f, 1f);

			centerValue = center;
			leftEdgeValue = centerValue - leftRange;
			rightEdgeValue = centerValue + rightRange;
			leftDeadZoneEdge = centerValue - (leftRange * leftDeadRange);
			rightDeadZoneEdge = centerValue + (rightRange * rightDeadRange);
			realLeftRange = Mathf.Abs(leftEdgeValue - leftDeadZoneEdge);
			realRightRange = Mathf.Abs(rightEdgeValue - rightDeadZoneEdge);
		}

		public string Print()
		{
			return "(" + realLeftRange + ") L| " + leftEdgeValue + " ~ " + leftDeadZoneEdge + " -- [ " + centerValue + " ] -- " + rightDeadZoneEdge + " ~ " + rightEdgeValue + " |R (" + realRightRange + ")";
		}

		/// <summary>
		/// With Set(0, 1, 0.2, 1, 0.2) the edges are -1 and 1, the dead edges are ±0.2 and each
		/// live span is 0.8. So -0.6 gives -(0.4 / 0.8) = -0.5, -0.1 gives 0, and -1.5 gives -1. A
		/// zero live span never reaches the division, because the dead and outer edges coincide and
		/// one of the earlier branches catches the value.
		/// </summary>
		public float GetValueRange(float value)
		{
			if (value == centerValue) {
				return 0f;
			} else if (value < centerValue) {
				if (value > leftDeadZoneEdge) {
					return 0f;
				} else if (value <= leftEdgeValue) {
					return -1f;
				} else {
					float realValue = Mathf.Abs(value - leftDeadZoneEdge);
					return -(realValue / realLeftRange);
				}
			} else {
				if (value < rightDeadZoneEdge) {
					return 0f;
				} else if (value >= rightEdgeValue) {
					return 1f;
				} else {
					float realValue = Mathf.Abs(value - rightDeadZoneEdge);
					return realValue / realRightRange;
				}
			}
		}
	}
}
