/*
 * Spawns visual effects from the network object manager's non-networked pool, under the world's
 * dynamic objects transform. Initialize must supply the manager and world first; until then, or
 * while the world is null, every request returns null.
 */
namespace ELNOVIK.ExileSkies
{
    using UnityEngine;
    using DRAVOLIN.Networking;
    using DRAVOLIN.Networking.Client;
    using System;

    [SerializeField]
    public sealed class EffectsController : Controller<EffectsController>
    {
        [NonSerialized]
        private KKNetObjectManager objectManager;
        [NonSerialized]
        private KKClientWorld world;
        
        /// <summary>
        /// Stores the manager and world that InitEffect uses; a null world turns every later
        /// request into a null result.
        /// </summary>
        public void Initialize(KKNetObjectManager objectManager, KKClientWorld world)
        {
            this.objectManager = objectManager;
            this.world = world;
        }

        /// <summary>
        /// Returns null for an empty name or a missing world. The follow target is attached only
        /// when an effect was actually allocated.
        /// </summary>
        public ESEffect ShowEffect(string effectName, Transform transformLocation, Transform assignTarget = null)
        {
            if(string.IsNullOrEmpty(effectName))
            {
                return null;
            }

            ESEffect eff = InitEffect(effectName, transformLocation.position, transformLocation.rotation);
            if(eff != null && assignTarget != null)
            {
                eff.AddFollowTransform(assignTarget);
            }

            return eff;
        }

        public ESEffect ShowEffect(string effectName, Vector3 position, Quaternion rotation = new Quaternion())
        {
            // The parameter defaults to the all-zero quaternion, which is not a valid rotation, so
            // it is replaced with identity; any other rotation passes through unchanged.
            return InitEffect(effectName, position, rotation.Equals(default(Quaternion)) ? Quaternion.identity : rotation);
        }
        
        private ESEffect InitEffect(string effectName, Vector3 position, Quaternion rotation)
        {
            if(world == null)
            {
                return null;
            }

            // The cast gives null when the pooled object is not an ESEffect.
            ESEffect eff = objectManager.AllocateNonNetworkPoolObject(world.DynamicObjectsTransform, effectName, position, rotation) as ESEffect;
            return eff;
        }
    }
}
