/*
 * Pooled projectile that flies to a hitzone on a ship and ends either as a hit or as a physics
 * fall; the caller decides the outcome in Shoot. FlyStep steers toward the hitzone's current
 * position every frame. On arrival, Hit shows the hit effect and notifies the target, while a miss
 * or a lost target hands the body to gravity with a forward impulse. Either way the object is
 * released after fallTime, and release makes the rigidbody kinematic and still again for reuse.
 */
#pragma warning disable 0649

namespace ELNOVIK.ExileSkies {
	using DRAVOLIN.Networking;
	using UnityEngine;

	[System.Serializable]
	public sealed class ESProjectile : ESEffect {
		[Space(10)]
		[Header("### PROJECTILE SETTINGS")]
		[SerializeField, Range(0.5f, 10)]   private float   speed = 1.0f;
		[SerializeField, Range(1, 50)]      private float   fallForceMultiplier = 10f;
		[SerializeField]                    private string hitEffect = string.Empty;
		[SerializeField]                    private float   fallTime = 2;

		[System.NonSerialized] private Rigidbody body;
		[System.NonSerialized] private bool  isHit;
		[System.NonSerialized] private ESShipClient target;
		[System.NonSerialized] private ESHitzone targetHitzone;
		[System.NonSerialized] private MeshRenderer[]    projectileMRs;
		[System.NonSerialized] private int               mrCount;
		
		[System.NonSerialized] private bool isPlayerProjectile;
		[System.NonSerialized] private bool isAimedAtPlayer;
		
		public override void OnAllocation() {
			base.OnAllocation();

			body = GetComponent<Rigidbody>();
			projectileMRs = GetComponentsInChildren<MeshRenderer>(true);
			mrCount = projectileMRs.Length;
		}

		/// <summary>
		/// Only positions the projectile and clears the flags. Unlike the base, it plays nothing
		/// and starts no duration timer; Shoot begins the flight.
		/// </summary>
		public override void OnReserve(Transform parent, Vector3 position, Quaternion rotation) {
			this.transform.SetParent(parent);
			this.transform.position = position;
			this.transform.rotation = rotation;

			isAimedAtPlayer = false;
			isPlayerProjectile = false;
		}
		
		public override void OnRelease() {
			base.OnRelease();
			body.useGravity = false;
			body.isKinematic = true;
			body.velocity = Vector3.zero;
			body.angularVelocity = Vector3.zero;
		}
		
		public void MarkAsPlayerProjectile() {
			this.isPlayerProjectile = true;
		}
		
		public void MarkAsAimedAtPlayer() {
			this.isAimedAtPlayer = true;
		}
		
		public void Shoot(ESShipClient target, ESHitzone targetHitzone, bool isHit) {
			this.isHit = isHit;
			this.target = target;
			this.targetHitzone = targetHitzone;
			
			this.transform.LookAt(targetHitzone.GetGlobalPosition());
			
			this.gameObject.SetActive(true);
			
			for(int i = 0; i < mrCount; i++) {
				projectileMRs[i].enabled = true;
			}
			
			if(mainParticleSystem != null) {
				mainParticleSystem.Play(true);	
			}
			
			StartCoroutine(FlyStep());
		}
		
		/// <summary>
		/// Moves speed units per frame, not scaled by time, and re-aims at each step. Example: with
		/// speed 1 and a distance of 3.4, it steps to 2.4, 1.4 and 0.4, then stops because 1
		/// exceeds 0.4; the last fraction is never travelled.
		/// </summary>
		private System.Collections.IEnumerator FlyStep() {
			while(true) {
				yield return null;
				if(target == null) {
					Miss();
					yield break;
				}
				
				var tarHitzonePosition = targetHitzone.GetGlobalPosition();
				var remDistance = Vector3.Distance(this.transform.position, tarHitzonePosition);
				
				if(this.speed > remDistance)
					break;
				
				this.transform.LookAt(tarHitzonePosition);
				this.transform.position += this.transform.forward * this.speed;
			}
			
			if(isHit)
				Hit();
			else
				Miss();
		}
		
		private System.Collections.IEnumerator ReleaseDelay() {
			yield return new WaitForSecondsRealtime(fallTime);
			OnRelease();
		}
		
		/// <summary>
		/// Hides the meshes and stops new particles, but lets existing particles finish before the
		/// delayed release.
		/// </summary>
		private void Hit() {	
			for(int i = 0; i < mrCount; i++) {
				projectileMRs[i].enabled = false;
			}
			
			if(mainParticleSystem != null) {
				mainParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			}
			
			if(isPlayerProjectile)
				Controller<SoundController>.Instance.PlayHitEnemyTarget(transform.position);
			
			Controller<EffectsController>.Instance.ShowEffect(this.hitEffect, targetHitzone.GetGlobalPosition(), default(Quaternion));
			
			target.GotHit();

			StartCoroutine(ReleaseDelay());
		}
		
		private void Miss() {
			if(isAimedAtPlayer)
				Controller<SoundController>.Instance.PlayProjectileMiss();

			body.useGravity = true;
			body.isKinematic = false;
			// The impulse is speed times fallForceMultiplier, for example 1 × 10 = 10, along the
			// current flight direction.
			body.AddForce(this.transform.forward * (this.speed * this.fallForceMultiplier), ForceMode.Impulse);
			
			StartCoroutine(ReleaseDelay());
		}
	}
}
