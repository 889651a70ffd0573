/*
 * Client-side visuals for energy spheres. A sphere grows in along growCurve, becomes consumable,
 * and then either shrinks back out or, when consumed, is pulled into the consuming ship while
 * shrinking. EnergySphereClientManager holds the active spheres and ticks each one on every Update
 * through VisualTick, which runs whichever phase the sphere is in. A sphere unregisters itself
 * when its shrink ends, which is why the manager walks its list backwards.
 */
#pragma warning disable 0649

namespace ELNOVIK.ExileSkies {
	using DRAVOLIN.Networking;
	using UnityEngine;
	using System.Collections.Generic;

	[System.Serializable]
	public class EnergySphereClient : EnergySphere {
		[System.NonSerialized] private EnergySphereClientManager sphereManager;
		[System.NonSerialized] private bool isGrowing;
		[System.NonSerialized] private bool isShrinking;
		
		[System.NonSerialized] private ESShipClient    consumerShip;
		
		[SerializeField] private AnimationCurve growCurve = new AnimationCurve();
		[SerializeField, Range(0.5f, 10)] private float consumeTime = 1f;
		
		private float preconsumeDistance;
		private float preconsumeScale;
		private float shrinkTime;
		
		public bool IsShrinking { get { return this.isShrinking; } }

		public void ActivateAsGrow(EnergySphereClientManager manager) {
			this.sphereManager = manager;
			this.consumerShip = null;
			this.isConsumable = false;
			
			this.isGrowing = true;
			this.remainingGrowTime = this.growTime;

			this.transform.localScale = Vector3.one * growCurve.Evaluate(0);
		}
		
		public void Activate(EnergySphereClientManager manager) {
			this.sphereManager = manager;
			this.consumerShip = null;
			this.isConsumable = true;
			
			this.isGrowing = false;
			this.isShrinking = false;
			this.transform.localScale = Vector3.one;

			var ps = GetComponent<ParticleSystem>();

			if(ps != null)
				ps.Play(true);
		}
		
		public void Deactivate() {
			this.isConsumable = false;
			this.isShrinking = true;
			this.remainingGrowTime = this.growTime;
		}
		
		/// <summary>
		/// If the consumer is a ship that is not destroyed, the ship is told, and the start
		/// distance and scale are saved for the pull-in. Otherwise the sphere only shrinks in
		/// place.
		/// </summary>
		public void Consume(KKNetObject consumer) {
			if(consumer != null) {
				consumerShip = consumer as ESShipClient;

				if(consumerShip.IsDestroyed == false) {
					consumerShip.RemoteEnergySphereConsume(this);
					preconsumeDistance = Vector3.Distance(this.transform.position, consumerShip.GetCollectorCenter());
					preconsumeScale = this.transform.localScale.x;
					this.shrinkTime = this.consumeTime;
				}
			}

			Deactivate();
		}
		
		private void TickGrow() {
			remainingGrowTime -= Time.deltaTime;
			
			// Progress runs from 0 to 1: with growTime 2 and 0.5 s left, t is 0.75. At 1 the
			// sphere becomes consumable at full scale.
			var t = 1f - remainingGrowTime / growTime;
			
			if(t >= 1)
				Activate(sphereManager);
			else {
				this.transform.localScale = Vector3.one * growCurve.Evaluate(t);
			}
		}
		
		private void TickShrink() {
			if(consumerShip != null) {
				if(consumerShip.IsDestroyed) {
					consumerShip = null;

					Remove(true);
					return;
				}
				
				shrinkTime = Mathf.Clamp(shrinkTime - Time.deltaTime, 0, consumeTime);
				
				// Each frame the sphere covers 1 - shrinkTime/consumeTime of the remaining gap, a
				// fraction that rises as time runs out. With consumeTime 1 and 0.75 s left, that
				// is 25 percent.
				float lerpMult = shrinkTime / consumeTime;
				
				var trueCenter = consumerShip.GetCollectorCenter();
				var lerpPos = (trueCenter - transform.position) * lerpMult;
				transform.position = Vector3.Lerp(transform.position, trueCenter, 1f - lerpMult);
				
				var distance = Vector3.Distance(transform.position, trueCenter);
				
				// Ends when time runs out or the sphere is within 0.5 units. Otherwise scale
				// follows the remaining distance: scale 1 starting 4 units away becomes 0.5 at 2
				// units, clamped to 0.01 through 5.
				if(shrinkTime == 0 || distance < 0.5f) {
					if(sphereManager != null)
						sphereManager.UnRegisterSphere(this);
					
					Remove(true);
					gameObject.SetActive(false);
				}
				else {
					this.transform.localScale = Vector3.one * Mathf.Clamp(preconsumeScale * (distance / preconsumeDistance), 0.01f, 5f);
				}
			}
			else {
				// Unconsumed: Deactivate reset remainingGrowTime, so lifeTime falls from 1 to 0
				// and the grow curve plays in reverse.
				remainingGrowTime -= Time.deltaTime;
				
				var lifeTime = remainingGrowTime / growTime;
				
				if(lifeTime <= 0) {
					if(sphereManager != null)
						sphereManager.UnRegisterSphere(this);
					
					Remove(true);
				}
				else if(consumerShip == null) { 
					this.transform.localScale = Vector3.one * growCurve.Evaluate(lifeTime);
				}
			}
		}
		
		public void VisualTick() {
			if(isGrowing) {
				TickGrow();
			}
			else if(isShrinking) {
				TickShrink();
			}
		}
	}
	
	[System.Serializable]
	public class EnergySphereClientManager : MonoBehaviour {
		[System.NonSerialized] private List<EnergySphereClient> activeSpheres = new List<EnergySphereClient>();

		public void RegisterNewSphere(EnergySphereClient sphere) {
			activeSpheres.Add(sphere);
		}
		
		public void UnRegisterSphere(EnergySphereClient sphere) {
			activeSpheres.Remove(sphere);
		}
		
		private void Update() {
			// Iterates backwards so that a sphere unregistering itself during VisualTick does not
			// cause the next one to be skipped.
			for(int i = activeSpheres.Count - 1; i >= 0; i--) {
				activeSpheres[i].VisualTick();
			}
		}
	}
}
