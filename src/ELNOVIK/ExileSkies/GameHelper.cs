/*
 * Static helpers for random placement inside a box and inclusive distance checks between points or
 * transforms.
 */
using UnityEngine;
using System;

namespace ELNOVIK.ExileSkies
{
	public static class GameHelper
	{
		public static Vector3 GetRandomPositionIn(Vector3 position, Vector3 size)
	    {
	        // Halving turns the size into half-extents: a size of (4,2,6) gives an offset within
	        // ±2, ±1 and ±3 around the position.
	        size *= 0.5f;
	        size.Set(UnityEngine.Random.Range(-size.x, size.x), UnityEngine.Random.Range(-size.y, size.y), UnityEngine.Random.Range(-size.z, size.z));
	        return position + size;
	    }

		public static bool IsInRange(Transform a, Transform b, float distance)
		{
			return IsInRange(a.position, b.position, distance);
		}

		public static bool IsInRange(Vector3 posA, Vector3 posB, float distance)
		{
			// Inclusive, so a distance exactly equal to the limit counts as in range.
			return Vector3.Distance(posA, posB) <= distance;
		}

		public static bool IsInArc(Vector3 diff, Transform target, float minArc, float maxArc)
		{
			return false;
		}
	}
}
