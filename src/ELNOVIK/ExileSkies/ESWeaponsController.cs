/*
 * Manages a ship's list of ESWeapon mounts: Init stores the owning ship and initialises each
 * weapon with this controller, after which callers query ranges, positions and rotations by byte
 * index, aim weapon renderers at a target and pick the first weapon whose range covers it.
 * Serialized fields hold shared settings (hit-chance curve, damage, reload times, missile
 * template, launch point), exposed through read-only properties. Material property blocks are read
 * from the first weapon's first renderer and written to every renderer of every weapon.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ELNOVIK.ExileSkies
{
    [System.Serializable]
    [DisallowMultipleComponent]
    public class ESWeaponsController : MonoBehaviour
    {
        /// <summary>
        /// Not serialized and set only by Init, so it stays null until Init runs.
        /// </summary>
        [System.NonSerialized]
        protected ESShip    ship;
        [SerializeField]
        protected bool  hasMissileLauncher;
        [SerializeField]
        public Transform    targetDummy;
        [SerializeField]
        protected AnimationCurve    hitChanceCurve  = new AnimationCurve();
        [SerializeField]
        protected ushort    damage  = 1;
        [SerializeField]
        protected float cannonReloadTime    = 1.0f;
        [SerializeField]
        protected float missileReloadTime   = 1.0f;
        [SerializeField]
        protected Vector3   launchingPointOffset    = Vector3.zero;
        [SerializeField]
        protected Quaternion    launchingPointRotation  = Quaternion.identity;
        [SerializeField]
        protected string    missileTemplate = string.Empty;
        [SerializeField]
        protected List<ESWeapon>    weapons = new List<ESWeapon>();

        public virtual void Init(ESShip ship)
        {
            this.ship = ship;
            // Weapons are initialised in list order; the count is read once before the loop.
            for(int i1=weapons.Count, i2=0; i2<i1; ++i2)
            {
                weapons[i2].Init(this);
            }
        }

        public void UpdateWeaponsMPB(MaterialPropertyBlock mpb)
        {
            for(int i1=weapons.Count, i2=0; i2<i1; ++i2)
            {
                for(int i3=weapons[i2].WeaponRenderers.Length, i4=0; i4<i3; ++i4)
                {
                    weapons[i2].WeaponRenderers[i4].SetPropertyBlock(mpb);
                }
            }
        }

        /// <summary>
        /// Requires at least one weapon with at least one renderer, since the block is filled from
        /// weapons[0].WeaponRenderers[0].
        /// </summary>
        public void GetDefaultWeaponMPB(ref MaterialPropertyBlock mpb)
        {
            weapons[0].WeaponRenderers[0].GetPropertyBlock(mpb);
        }

        public float GetRangeForWeapon(byte weaponIndex)
        {
            // An out-of-range index yields 0 here, and the position and rotation getters below
            // fall back to zero and identity the same way.
            if(weaponIndex >= weapons.Count) return 0.0f;

            return weapons[weaponIndex].Range;
        }

        public Vector3 GetWeaponLocalPosition(byte weaponIndex)
        {
            if(weaponIndex >= weapons.Count) return Vector3.zero;

            // The weapon's offset is rotated by the world rotation, then added to the local
            // position.
            return transform.localPosition + transform.rotation * weapons[weaponIndex].Position;
        }

        public Vector3 GetWeaponGlobalPosition(byte weaponIndex)
        {
            if(weaponIndex >= weapons.Count) return Vector3.zero;

            return transform.position + transform.rotation * weapons[weaponIndex].Position;
        }

        public void RotateWeaponTowardsTarget(Vector3 targetPosition, byte weaponIndex)
        {
            // This method has no index check, so an index past the list end throws from the list
            // indexer.
            ESWeapon     weapon  = weapons[weaponIndex];
            int     count   = weapon.WeaponRenderers.Length;
            // The target is put into this controller's local space relative to the mount; zeroing
            // y keeps the look direction horizontal, so renderers turn only about the up axis.
            Vector3 v       = transform.InverseTransformPoint(targetPosition) - weapon.Position;
            v.y             = 0.0f;

            for(int i1=0; i1<count; ++i1)
            {
                weapon.WeaponRenderers[i1].transform.localRotation  = Quaternion.LookRotation(v, Vector3.up);
            }
        }

        public Quaternion GetWeaponGlobalRotation(byte weaponIndex)
        {
            if(weaponIndex >= weapons.Count) return Quaternion.identity;
            
            return transform.rotation * weapons[weaponIndex].ForwardRotation;
        }

        public virtual bool CheckIfTargetIsShootable(Vector3 targetPosition, out byte weaponIndex, out float hitChance)
        {
            // These values are what the caller gets when no weapon reaches the target.
            weaponIndex = 255;
            hitChance   = 0.0f;

            for(int i1=weapons.Count, i2=0; i2<i1; ++i2)
            {
                float distance;
                // The first weapon in list order that reports the target in range wins: with
                // weapon 0 out of range and weapon 1 at distance 40, the result is index 1 and
                // hitChance = hitChanceCurve.Evaluate(40).
                if(!weapons[i2].isTargetInRange(targetPosition, out distance)) continue;

                weaponIndex = (byte)i2;
                hitChance   = hitChanceCurve.Evaluate(distance);
                return true;
            }

            return false;
        }

        #region --- GETTERS & SETTERS ---

        public ESShip   Ship
        {
            get{ return ship;}
        }

        public AnimationCurve    HitChanceCurve
        {
            get{ return hitChanceCurve;}
        }

        public ushort   Damage
        {
            get{ return damage;}
        }

        public float    CannonReloadTime
        {
            get{ return cannonReloadTime;}
        }

        public float    MissileReloadTime
        {
            get{ return missileReloadTime;}
        }

        public bool HasMissileLauncher
        {
            get{ return hasMissileLauncher;}
        }

        public Vector3  LaunchingPointOffset
        {
            get{ return launchingPointOffset;}
        }

        public Quaternion    LaunchingPointRotation
        {
            get{ return launchingPointRotation;}
        }

        public string   MissileTemplate
        {
            get{ return missileTemplate;}
        }

        public List<ESWeapon>   Weapons
        {
            get{ return weapons;}
        }

        #endregion
    }
}
