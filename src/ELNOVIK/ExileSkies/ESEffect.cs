/*
 * Pooled visual effect made of a particle system and trail renderers, driven by the pool's
 * OnAllocation, OnReserve and OnRelease calls. Allocation caches the components and each trail's
 * authored time. Reserving plays the particles and, if hasDuration is set, schedules Stop after
 * maxDuration. Stop halts emission and releases after fadeOutDuration, optionally shortening the
 * trails in the meantime. Release restores trail times and clears any follow target or per-frame
 * action so the object can be reused. Every timed wait uses real time, so none of them is affected
 * by Time.timeScale.
 */
#pragma warning disable 0649

namespace ELNOVIK.ExileSkies {
	using DRAVOLIN.Networking;
	using UnityEngine;

	[SerializeField]
	public class ESEffect : KKNetObject {
		[SerializeField] protected bool gradualTrailFadeout;
		
		[Space(5)]
		[Header("### SETTINGS")]
		[SerializeField] protected bool hasDuration = true;
		[SerializeField, Range(0.5f, 10)] protected float maxDuration = 2;
		[SerializeField, Range(0f, 5f)]   protected float fadeOutDuration = 1;
		[SerializeField, Range(0.1f, 0.99f)]   protected float gradualTrailMult = 0.95f;
		
		[System.NonSerialized] private bool isPlaying;
		[System.NonSerialized] private bool isStopping;

		[System.NonSerialized] private TrailRenderer[] trails = new TrailRenderer[0];
		[System.NonSerialized] private float[] trailsTime = new float[0];
		
		[System.NonSerialized] protected ParticleSystem mainParticleSystem;
		
		[System.NonSerialized] protected int trailsCount;
		
		public bool IsPlaying { get { return this.isPlaying; } }
		public bool IsStopping { get { return this.isStopping; } }

		public override void OnAllocation() {
			base.OnAllocation();

			mainParticleSystem = GetComponent<ParticleSystem>();
			// Includes inactive children. Each trail's original time is saved so a fade can be
			// undone on release.
			trails = GetComponentsInChildren<TrailRenderer>(true);
			trailsCount = trails.Length;
			trailsTime = new float[trailsCount];
			
			for(int i = 0; i < trailsCount; i++) {
				trailsTime[i] = trails[i].time;
			}
		}
		
		public override void OnReserve(Transform parent, Vector3 position, Quaternion rotation) {
			base.OnReserve(parent, position, rotation);
			
			isPlaying = true;
			isStopping = false;
			
			if(mainParticleSystem != null)
				mainParticleSystem.Play(true);
			
			if(hasDuration)
				StartCoroutine(MainEffect());
		}
		
		/// <summary>
		/// Trail times are restored and coroutines stopped before the base release, so a reused
		/// instance starts with its authored trails and no leftover timers or loops.
		/// </summary>
		public override void OnRelease() {
			if(mainParticleSystem != null)
				mainParticleSystem.Stop(true);

			for(int i = 0; i < trailsCount; i++) {
				trails[i].Clear();
				trails[i].time = trailsTime[i];
			}

			StopAllCoroutines();
			followObj = null;
			moveAction = null;
			
			isPlaying = false;
			isStopping = false;
			
			base.OnRelease();
		}

		[System.NonSerialized] protected System.Action moveAction;
		private Transform followObj;
		
		/// <summary>
		/// Runs moveAction once per frame, starting the frame after assignment, until release.
		/// </summary>
		public void AssignAction(System.Action moveAction) {
			this.moveAction = moveAction;
			StartCoroutine(MoveCustomUpdate());
		}
		
		/// <summary>
		/// Copies this transform's position and rotation every frame. Once the followed object is
		/// destroyed or inactive, the effect is released at once, without a fade.
		/// </summary>
		public void AddFollowTransform(Transform obj) {
			followObj = obj;
			StartCoroutine(FrameUpdate());
		}
		
		private System.Collections.IEnumerator FrameUpdate() {
			while(true) {
				yield return null;
				
				if(followObj != null && followObj.gameObject.activeSelf) {
					this.transform.position = followObj.position;
					this.transform.rotation = followObj.rotation;
				}
				else {
					ForceStop();
				}
			}
		}
		
		private System.Collections.IEnumerator MoveCustomUpdate() {
			while(true) {
				yield return null;
				moveAction();
			}
		}
		
		public void ForceStop() {
			StopAllCoroutines();
			OnRelease();
		}
		
		/// <summary>
		/// Repeated calls while already stopping are ignored. A fadeOutDuration of 0 releases
		/// immediately.
		/// </summary>
		public void Stop() {
			if(isStopping)
				return;
			
			isStopping = true;
			
			if(mainParticleSystem != null)
				mainParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			
			if(fadeOutDuration != 0) {
				StartCoroutine(FadeOutDelay());
				
				if(this.gradualTrailFadeout == true)
					StartCoroutine(FadeOutTrailTick());
			}
			else {
				OnRelease();
			}
		}
		
		private System.Collections.IEnumerator MainEffect() {
			yield return new WaitForSecondsRealtime(maxDuration);
			Stop();
		}
		
		private System.Collections.IEnumerator FadeOutDelay() {
			yield return new WaitForSecondsRealtime(fadeOutDuration);
			
			OnRelease();
		}
		
		/// <summary>
		/// Each frame, every trail's time is set from the first trail's saved time multiplied by
		/// gradualTrailMult once more, until fadeOutDuration has passed. With 1 s and 0.95, the
		/// time goes 0.95, 0.9025 and so on.
		/// </summary>
		private System.Collections.IEnumerator FadeOutTrailTick() {
			var fadeOutTime = 0f;
			var origTime = trailsTime[0];
			
			while(fadeOutTime < fadeOutDuration) {
				origTime *= gradualTrailMult;
				
				for(int i = 0; i < trailsCount; i++) {
					trails[i].time = origTime;
				}
				
				fadeOutTime += Time.deltaTime;
				yield return new WaitForEndOfFrame();
			}
		}
	}
}
