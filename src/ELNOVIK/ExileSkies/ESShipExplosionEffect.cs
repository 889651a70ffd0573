/*
 * Pooled break-apart effect for a ship: a set of rigidbody parts that stay hidden and kinematic
 * until the ship breaks. Reserving places and shows the effect; after explosionDelay, BreakShip
 * hides the bound ship, moves to its pose, shows the parts and blasts them outward from the
 * centre. Release follows maxDuration later. OnRelease puts every part back at its cached local
 * pose, hidden and kinematic, before the base release.
 */
#pragma warning disable 0649

namespace ELNOVIK.ExileSkies {
	using DRAVOLIN.Networking;
	using UnityEngine;
	
	[System.Serializable]
	public sealed class ESShipExplosionEffect : ESEffect {
		[Space(10)]
		[Header("### EXPLOSION SETTINGS")]
		[SerializeField] private Rigidbody[] bodies = new Rigidbody[0];
		[Space(5)]
		[SerializeField, Range(0.1f, 2)] private float explosionDelay = 0.5f;
		[SerializeField, Range(1, 200)] private float explosionForce = 5;
		[SerializeField, Range(1, 100)] private float explosionRadius = 10;
		[SerializeField, Range(0, 1)] private float explosionUpMultiplier = 0.1f;
		
		[System.NonSerialized] private int partsCounts;
		[System.NonSerialized] private Vector3[] originalPositions = new Vector3[0];
		[System.NonSerialized] private Quaternion[] originalRotations = new Quaternion[0];
		
		[System.NonSerialized] private ESShipClient ship;
		
		public override void OnAllocation() {
			base.OnAllocation();
			
			partsCounts = bodies.Length;
			originalPositions = new Vector3[partsCounts];
			originalRotations = new Quaternion[partsCounts];
			
			for(int i = 0; i < partsCounts; i++) {
				originalPositions[i] = bodies[i].transform.localPosition;
				originalRotations[i] = bodies[i].transform.localRotation;
				bodies[i].gameObject.SetActive(false);
				
				bodies[i].isKinematic = true;
			}
		}
		
		/// <summary>
		/// Does not start the base duration timer; EffectReleaseDelay handles release instead. With
		/// explosionDelay 0, BreakShip runs inside this call, so SetShip has to come before
		/// reserving for the ship to be hidden.
		/// </summary>
		public override void OnReserve(Transform parent, Vector3 position, Quaternion rotation) {
			this.transform.SetParent(parent);
			this.transform.position = position;
			this.transform.rotation = rotation;
			
			this.gameObject.SetActive(true);
			
			if(explosionDelay != 0)
				StartCoroutine(BreakShipDelay());
			else
				BreakShip();
		}
		
		public void SetShip(ESShipClient ship) {
			this.ship = ship;
		}

		public override void OnRelease() {
			for(int i = 0; i < partsCounts; i++) {
				bodies[i].gameObject.SetActive(false);
				bodies[i].transform.localPosition = originalPositions[i];
				bodies[i].transform.localRotation = originalRotations[i];
				bodies[i].isKinematic = true;
			}
			
			base.OnRelease();
		}
		
		private System.Collections.IEnumerator BreakShipDelay() {
			yield return new WaitForSecondsRealtime(explosionDelay);
			BreakShip();
		}
		
		private System.Collections.IEnumerator EffectReleaseDelay() {
			yield return new WaitForSecondsRealtime(maxDuration);
			OnRelease();
		}
		
		private void BreakShip() {
			if(ship != null) {
				ship.VisualRelease();
				ship.gameObject.SetActive(false);
				
				this.transform.position = ship.transform.position;
				this.transform.rotation = ship.transform.rotation;
			}
			
			for(int i = 0; i < partsCounts; i++) {
				bodies[i].gameObject.SetActive(true);
			}
			
			if(mainParticleSystem != null)
				mainParticleSystem.Play(true);
			
			var pos = this.transform.position;
			
			for(int i = 0; i < partsCounts; i++) {
				bodies[i].isKinematic = false;
				bodies[i].useGravity = true;
				// Impulse mode applies the force at once. explosionUpMultiplier shifts the blast
				// point down so the parts are thrown upward.
				bodies[i].AddExplosionForce(explosionForce, pos, explosionRadius, explosionUpMultiplier, ForceMode.Impulse);
			}
			
			StartCoroutine(EffectReleaseDelay());
		}
	}
}
