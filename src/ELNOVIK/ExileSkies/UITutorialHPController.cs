/*
 * Drives the tutorial HP bar, which has a main fill and a slower damage fill. Init refills both
 * and glows for 2 seconds, and TakeDamage takes 0.005 off the main fill and glows briefly.
 * GlowTimeOut snaps the damage fill to the main fill and locks it, and UnlockDamageUpdate releases
 * the lock and syncs again 1 second after the last timeout.
 */
#region

using UnityEngine;
using UnityEngine.UI;

#endregion

namespace ELNOVIK.ExileSkies
{
    [System.Serializable]
    public sealed class UITutorialHPController : MonoBehaviour
    {
        [Header("### LINKS")]
        [SerializeField] private Animator anim;
        [SerializeField] private Image hpBarFill;
        [SerializeField] private Image hpBarDmgFill;

        /// <summary>
        /// True while a snap of the damage fill is on hold until UnlockDamageUpdate runs.
        /// </summary>
        [System.NonSerialized] private bool isDamageUpdateLock;

        // Private Methods
        private void GlowTimeOut()
        {
            this.anim.SetBool("Glow", false);

            if (!this.isDamageUpdateLock)
            {
                this.hpBarDmgFill.fillAmount = this.hpBarFill.fillAmount;
                this.isDamageUpdateLock = true;
            }

            CancelInvoke("UnlockDamageUpdate");
            Invoke("UnlockDamageUpdate", 1);
        }

        private void UnlockDamageUpdate()
        {
            this.isDamageUpdateLock = false;
            this.hpBarDmgFill.fillAmount = this.hpBarFill.fillAmount;
        }

        // Public Methods
        public void Init()
        {
            this.anim.SetBool("Glow", true);

            this.hpBarFill.fillAmount = 1;
            this.hpBarDmgFill.fillAmount = 1;

            CancelInvoke("GlowTimeOut");
            Invoke("GlowTimeOut", 2);
        }

        public bool TakeDamage()
        {
            float hp = this.hpBarFill.fillAmount;
            hp -= 0.005f;

            this.anim.SetBool("Glow", true);

            Invoke("GlowTimeOut", 0.2f);

            // When the bar would reach zero the fill is left unchanged and true is returned; the
            // caller refills the bar with Init.
            if (hp <= 0)
            {
                return true;
            }
            this.hpBarFill.fillAmount = hp;
            return false;
        }
    }
}
