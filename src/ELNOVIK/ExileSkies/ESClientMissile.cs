using UnityEngine;

namespace ELNOVIK.ExileSkies {
	[SerializeField]
	[RequireComponent(typeof(Rigidbody))]
	[RequireComponent(typeof(BoxCollider))]
	public sealed class ESClientMissile : ESMissile
	{
		public void MarkAsPlayers()
		{
			isPlayerOwned = true;
		}

		public void ManualHit(Vector3 position, Quaternion rotation)
		{
			// Position is set as local but the effects use the same vector as world space, so the
			// two agree only when the missile has no parent offset.
			transform.localPosition = position;
			transform.rotation = rotation;

			Controller<EffectsController>.Instance.ShowEffect(onExplosion, position, rotation);
			Controller<EffectsController>.Instance.ShowEffect(rider, position, Quaternion.identity);

			// The hit sound plays at the impact: OnRelease has already moved the missile into the pool.
			OnRelease();

			if (isPlayerOwned) {
				Controller<SoundController>.Instance.PlayHitEnemyTarget(position);
			}
		}

		/// <summary>
		/// Left empty so that timing out has no effect on client missiles.
		/// </summary>
		protected override void Timeout()
		{
		}
	}
}
