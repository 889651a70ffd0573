/*
 * Plays game audio through two CriAtomSource components, one for music and one for effects. It
 * sets selector labels and AISAC control values, then starts named cues. Positional sounds need
 * the distance from the active camera to be within maximumSoundDistance. That distance is then
 * divided by the player ship's maximum targeting distance and clamped to 0..1 before it becomes a
 * control value. Without a player ship, or beyond range, those sounds are skipped, except the
 * enemy engine loop. Level-dependent cues pick their variant with a label of LV plus the level.
 */
namespace ELNOVIK.ExileSkies
{
    using UnityEngine;
    using System;

    [Serializable]
    public sealed class SoundController : Controller<SoundController>
    {
        [Space(5f)]
        [Header("### SOUND SOURCES")]
        [SerializeField]
        private CriAtomSource bgmCollection;
        [SerializeField]
        private CriAtomSource sfxCollection;
        [Space(5f)]
        [Header("### SOUND SETTINGS")]
        [SerializeField]
        [Range(1f, 200f)]
        private float maximumSoundDistance = 50f;
        /// <summary>
        /// Selector names on the music and effect players; the labels set on them choose which
        /// variant a cue plays.
        /// </summary>
        [SerializeField]
        private string mainCtrl = "MusicControl";
        [SerializeField]
        private string shipCtrl = "ShipSelector";

        /// <summary>
        /// The distance is always written out, even when the result is false, so callers can still
        /// use it.
        /// </summary>
        private bool GetDistanceFromCamera(Vector3 worldPosition, out float distance)
        {
            Transform camTransform = Controller<CameraController>.Instance.ActiveCamera.transform;
            distance = Vector3.Distance(camTransform.position, worldPosition);
            if(distance <= maximumSoundDistance)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: a distance of 30 with a MaxTargetingDistance of 120 becomes 0.25, and anything
        /// at or past 120 becomes 1. Without a player ship the value is left unchanged.
        /// </summary>
        private bool GetNormalizedDistance(ref float distance)
        {
            if(Controller<UIController>.Instance.Ship == null)
            {
                return false;
            }

            distance = Mathf.Clamp(distance / Controller<UIController>.Instance.Ship.MaxTargetingDistance, 0f, 1f);
            return true;
        }

        public void PlayIntro()
        {
            bgmCollection.player.SetSelectorLabel(mainCtrl, "Intro");
            bgmCollection.Play("MusicStart");

            sfxCollection.SetAisacControl("BoostOn", 0f);
        }
        
        public void PlayGameLoading()
        {
            bgmCollection.player.SetSelectorLabel(mainCtrl, "Loading");
            bgmCollection.Play("MusicStart");

            sfxCollection.Play("GameStart");
        }
        
        public void StopAllBGM() 
        {
            // Both stops are started as cues rather than by stopping the sources.
            bgmCollection.Play("MusicStop");
            sfxCollection.Play("KillAllLoops");
        }

        /// <summary>
        /// Input is clamped, so 1.5 sets full volume and -0.2 silences the source.
        /// </summary>
        public void ChangeBGMSoundVolume(float volume)
        {
            bgmCollection.volume = Mathf.Clamp(volume, 0f, 1f);
        }

        public void ChangeSFXSoundVolume(float volume)
        {
            sfxCollection.volume = Mathf.Clamp(volume, 0f, 1f);
        }

        public void PlayEnemyEngineLoop(int level, Vector3 position)
        {
            float distance;
            // Unlike the other positional sounds, an out-of-range enemy still starts its loop,
            // because float.MaxValue clamps to 1, the farthest setting. Only a missing player ship
            // skips it.
            if(!GetDistanceFromCamera(position, out distance))
            {
                distance = float.MaxValue;
            }

            if(!GetNormalizedDistance(ref distance))
            {
                return;
            }

            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.SetAisacControl("Distance", distance);
            sfxCollection.Play("FlyLoopStart_Enemy");
        }

        /// <summary>
        /// When out of range or without a player ship, the Distance control keeps its last value
        /// and nothing plays.
        /// </summary>
        public void UpdateEnemyEngineLoopDist(int level, Vector3 position)
        {
            float distance;
            if(!GetDistanceFromCamera(position, out distance))
            {
                return;
            }

            if(!GetNormalizedDistance(ref distance))
            {
                return;
            }

            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.SetAisacControl("Distance", distance);
        }

        public void StopEnemyEngineLoop(int level)
        {
            // The level is part of the cue name here instead of a selector label; for example,
            // level 3 plays FlyLoopStop_EnemyLv3.
            sfxCollection.Play("FlyLoopStop_EnemyLv" + level.ToString());
        }

        public void PlayUIClick()
        {
            // Cue names do not match the method names: a click plays SYS_YES and a check plays
            // SYS_Click.
            sfxCollection.Play("SYS_YES");
        }

        public void PlayUICheck()
        {
            sfxCollection.Play("SYS_Click");
        }

        public void PlayUICancel()
        {
            sfxCollection.Play("SYS_Cancel");
        }

        public void StopUISounds()
        {
            // Same cue that StopAllBGM plays on the effects source.
            sfxCollection.Play("KillAllLoops");
        }

        public void PlayPlayerShipExplosion(byte level)
        {
            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.Play("ShipEliminated_Player");
        }

        public void PlayEnemyShipExplosion(byte level, Vector3 position)
        {
            float distance;
            if(!GetDistanceFromCamera(position, out distance))
            {
                return;
            }

            if(!GetNormalizedDistance(ref distance))
            {
                return;
            }

            // Explosions use their own ExplosionDistance control rather than Distance.
            sfxCollection.SetAisacControl("ExplosionDistance", distance);
            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.Play("ShipEliminated_Enemy");
        }

        public void PlayShipToShipCollisionSE(byte level)
        {
            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.Play("ShipCrash");
        }

        public void PlayProjectileMiss()
        {
            sfxCollection.Play("BulletPassThrough");
        }

        public void PlayHeatRepairSE()
        {
            sfxCollection.Play("Repair");
        }

        public void PlayShipLevelUpSE()
        {
            sfxCollection.Play("LevelUp");
            sfxCollection.SetAisacControl("BoostOn", 0f);
        }

        public void PlayOverheatedSE(bool state)
        {
            // SteamOFF always plays first, and OverHeated plays only when state is true. The
            // OverHeat control then follows the state as 1 or 0.
            sfxCollection.Play("SteamOFF");

            if(state)
            {
                sfxCollection.Play("OverHeated");
            }

            sfxCollection.SetAisacControl("OverHeat", ((state)? 1f : 0f));
        }

        public void PlayOverheatingSE(bool isOverheating)
        {
            // Builds the cue name SteamON or SteamOFF.
            sfxCollection.Play("Steam" + ((isOverheating)? "ON" : "OFF"));
        }

        public void PlayLandCollisionSE()
        {
            sfxCollection.Play("ShipScratchRock");
        }

        public void PlayReloadSE()
        {
            sfxCollection.Play("Reload");
        }

        public void PlayMissileLaunch()
        {
            sfxCollection.Play("Missile");
        }

        public void PlayHitEnemyTarget(Vector3 position)
        {
            float distance;
            if(!GetDistanceFromCamera(position, out distance))
            {
                return;
            }

            if(!GetNormalizedDistance(ref distance))
            {
                return;
            }

            sfxCollection.SetAisacControl("CannonDistance", distance);
            sfxCollection.Play("HitObject_Enemy");
        }

        public void PlayPlayerShipShoot(byte level)
        {
            // Only levels 1 to 6 play; 0, or 7 and above, return without sound. PlayShipFlyLoop
            // applies the same range.
            if(level == 0 || level > 6)
            {
                return;
            }

            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.Play("PlayerFireCannon");
        }

        public void PlayEnemyShipShoot(byte shipLevel, Vector3 position)
        {
            float distance;
            if(!GetDistanceFromCamera(position, out distance))
            {
                return;
            }

            if(!GetNormalizedDistance(ref distance))
            {
                return;
            }

            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + shipLevel.ToString());
            sfxCollection.SetAisacControl("CannonDistance", distance);
            sfxCollection.Play("EnemyFireCannon");
        }

        public void PlayHitPlayer()
        {
            // The control is set to 0, the nearest setting, because the hit lands on the player's
            // own ship.
            sfxCollection.SetAisacControl("CannonDistance", 0f);
            sfxCollection.Play("HitObject_Player");
        }

        public void PlayShipFlyLoop(byte level)
        {
            if(level == 0 || level > 6)
            {
                return;
            }

            sfxCollection.player.SetSelectorLabel(shipCtrl, "LV" + level.ToString());
            sfxCollection.Play("FlyLoopStart_Player");
        }

        public void PlayShipBoostSound(float value)
        {
            sfxCollection.SetAisacControl("BoostOn", value);
        }

        /// <summary>
        /// Example: 0.75 picks the low-damage label, 0.45 the mid one, and 0.3 or below the high
        /// one; exactly 0.6 counts as mid. Only the label changes and no cue starts, so UpdateAll
        /// pushes the change to the music already playing.
        /// </summary>
        public void PlayPlayerDamageBGM(byte shipLevel, float hpPercentage)
        {
            if(hpPercentage > 0.6f)
            {
                PlayDamageLowBGM(shipLevel);
            }
            else if(hpPercentage > 0.3f)
            {
                PlayDamageMedBGM(shipLevel);
            }
            else
            {
                PlayDamageHighBGM(shipLevel);
            }

            bgmCollection.player.UpdateAll();
        }

        private void PlayDamageLowBGM(byte shipLevel)
        {
            bgmCollection.player.SetSelectorLabel(mainCtrl, "Damage_Low_Lv" + shipLevel.ToString());
        }

        private void PlayDamageMedBGM(byte shipLevel)
        {
            bgmCollection.player.SetSelectorLabel(mainCtrl, "Damage_Mid_Lv" + shipLevel.ToString());
        }

        private void PlayDamageHighBGM(byte shipLevel)
        {
            bgmCollection.player.SetSelectorLabel(mainCtrl, "Damage_High_Lv" + shipLevel.ToString());
        }

        /// <summary>
        /// Sphere types not listed play nothing.
        /// </summary>
        public void PlayEnergySpherePickUp(ENERGY_SPHERE_TYPE type)
        {
            switch(type)
            {
                case ENERGY_SPHERE_TYPE.EXPERIENCE:
                    sfxCollection.Play("DragonBallYellow");
                    break;
                
                case ENERGY_SPHERE_TYPE.COOLDOWN:
                    sfxCollection.Play("DragonBallBlue");
                    break;
                
                case ENERGY_SPHERE_TYPE.HEALTH:
                    sfxCollection.Play("DragonBallGreen");
                    break;
            }
        }
    }
}
