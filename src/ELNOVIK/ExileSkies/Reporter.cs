/*
 * Thin wrappers that forward messages to Unity's Debug log at info, warning and error levels.
 */
using UnityEngine;

namespace ELNOVIK.ExileSkies {

	public static class Reporter {

		public static void Verbose(string message) {
			Debug.Log(message);
		}
		
		public static void Warning(string message) {
			Debug.LogWarning(message);
		}
		
		public static void Error(string message) {
			Debug.LogError(message);
		}

	}
}
