/*
 * Drives the in-battle HUD for the local ship: HP and experience bars, the boost, cannon and
 * missile buttons with their cooldown overlays, a timed message line and a debug readout. Show
 * sets everything up through Reset and an experience refresh. After that, world callbacks
 * (ClientWorldTick, ClientStatsGotUpdate, ClientShipHPGotUpdated) and button events
 * (SetBoostRequest, OverheatRecoveryClick, the reload setters) keep it current. Ship and World are
 * looked up through Controller<UIController>.Instance on every access. Bar animations run as
 * coroutines whose handles are kept in fields, so a new update can skip or restart one; boost
 * presses and recovery clicks are only recorded here and forwarded to the world on the next tick.
 */
using UnityEngine;
using DRAVOLIN.Networking;
using UnityEngine.UI;
using System.Collections;
using System;

namespace ELNOVIK.ExileSkies
{

    /// <summary>
    /// User interface controller class, house all the UI logics and interactions
    /// </summary>
    [Serializable]
    public sealed class UIBattleController : MonoBehaviour
    {

        #region COMPONENT DECLARATIONS

        #region Recovery elements
        /// <summary>
        /// Shown only while boost is overheated, through OverheatRecoveryUI; Reset and DisableHUD
        /// hide it.
        /// </summary>
        [Header("# Recovery elements")]
        [SerializeField]
        GameObject overheatRecoveryButton;
        #endregion
        #region HP Bar
        /// <summary>
        /// The main fill shows the current HP fraction at once on damage; the fill below trails at
        /// the old fraction and is faded out by HpDecreaseCoroutine.
        /// </summary>
        [Header("# HP")]
        [SerializeField]
        private Image hpMainFillImage;
        [SerializeField]
        private Image hpDmgFillImage;
        #endregion

        #region Exp Bar
        /// <summary>
        /// Moved vertically by ExpBarGradual, from y = -152 at an empty bar to y = 0 at a full one;
        /// Reset parks it at -150.
        /// </summary>
        [SerializeField]
        private Image expMarkImage;
        [SerializeField]
        private Image expFillImage;
        [SerializeField]
        private Image expFillHighlightImage;
        /// <summary>
        /// Once the experience fill settles at or below this fraction, ExpBarGradual sets the exp
        /// bar animator's "Critical" bool.
        /// </summary>
        [Header("# EXP")]
        [SerializeField]
        [Range(0.01f, 0.5f)]
        private float criticalExpVal = 0.5f;
        #endregion

        #region Boost Button Displays
        [Header("# BOOST")]
        [SerializeField]
        private Button boostButton;
        /// <summary>
        /// Shown during overheat; debugUpdate sets its fill to heat over thermal mass.
        /// </summary>
        [SerializeField]
        private Image boostBtnOverlay;
        #endregion

        #region Dialog Message Box
        [Header("# INGAME MESSAGES")]
        [SerializeField]
        private Text ingameMessage;
        #endregion

        #region Debug Window
        [Space(5)]
        [Header("# DEBUG")]
        [SerializeField]
        GameObject _disconnectButton;
        [SerializeField]
        [Range(0.25f, 1f)]
        float _debugRefreshRate = 0.25f;
        [SerializeField]
        public Text debugPad;
        [SerializeField]
        private Text _debugShipHp;
        [SerializeField]
        private Text _debugShipHeat;
        [SerializeField]
        private Text _debugOwnerExp;
        [SerializeField]
        private Text _debugOwnerScr;
        [SerializeField]
        private Text _debugBoostStatus;
        [SerializeField]
        private Text _debugOverheatStatus;
        #endregion

        #region Weapon Buttons, Displays
        [Space(5)]
        [Header("# WEAPONS")]

        [SerializeField]
        public Button uiCannonButton;
        [SerializeField]
        public Image uiCannonButtonOverlay;

        [Space(5)]
        [SerializeField]
        public Button uiMissileButton;
        [SerializeField]
        public Image uiMissileButtonOverlay;

        /// <summary>
        /// While true, OnTargetStateChange leaves both weapon buttons alone, so target changes
        /// cannot re-enable the cannon during a reload.
        /// </summary>
        [NonSerialized]
        bool isCannonCooldown;
        #endregion

        #region Animators
        [Space(5)]
        [Header("### ANIMATORS")]
        [SerializeField]
        private Animator hpBarAnimator;
        [SerializeField]
        private Animator expBarAnimator;
        [SerializeField]
        private Animator inGameMessageAnimator;

        #endregion

        #endregion

        #region PRIVATE FIELDS
        /// <summary>
        /// Boost state the player is asking for. It is set true 0.1 s after an activating press and
        /// cleared by every boost request and by Reset; ClientWorldTick compares it with the ship
        /// to decide whether to send a change.
        /// </summary>
        [NonSerialized]
        bool isBoostButtonDown;
        [NonSerialized]
        Coroutine boostClickCoroutine;
        [NonSerialized]
        Coroutine cannonReloadCoroutine;
        [NonSerialized]
        Animator mainAnimator;
        /// <summary>
        /// Target fractions (0..1) that HpIncreaseCoroutine and ExpBarGradual move their fills
        /// toward. Both coroutines read the field each frame, so a new value changes a running
        /// animation's target.
        /// </summary>
        [NonSerialized]
        float rcvHpPercentage;
        [NonSerialized]
        float rcvExpPercentage;
        [NonSerialized]
        Coroutine hpGradualUpdateCoroutine;
        [NonSerialized]
        Coroutine hpDmgUpdateCoroutine;
        [NonSerialized]
        Coroutine expGradualUpdateCoroutine;
        #endregion

        /// <summary>
        /// Resolved from the UIController singleton on each access. debugUpdate and
        /// ClientShipHPGotUpdated check it for null.
        /// </summary>
        ESShipClient Ship
        {
            get { return Controller<UIController>.Instance.Ship; }
        }
        ESClientWorld World
        {
            get { return Controller<UIController>.Instance.World; }
        }

        #region INTERDACE METHODS

        /// <summary>
        /// Show UI Elements
        /// </summary>
        public void Show()
        {

            // The Animator is cached on the first Show; Hide uses this cached reference, so Show
            // must run before Hide.
            if (mainAnimator == null)
            {
                mainAnimator = GetComponent<Animator>();
            }

            _disconnectButton.SetActive(true);
            // Reset empties the exp bar first, so the stats update animates it from zero up to the
            // owner's current progress.
            Reset();
            ClientStatsGotUpdate(Ship.Owner);
        }

        /// <summary>
        /// Hide UI Elements
        /// </summary>
        public void Hide()
        {
            // Only triggers the "Close" animation; nothing here deactivates the object or stops
            // coroutines.
            mainAnimator.SetTrigger("Close");
        }

        #endregion

        #region PRIVATE METHODS
        void Update()
        {
            // Escape leaves the match through Disconnect, which records LOGOUT as the reason.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Resetting/Initializing UI action. Called by clientShip.DisableControl
        /// </summary>
        public void Reset()
        {
            // This also stops debugUpdate, which is restarted below. The HP handles are cleared so
            // the next HP update starts fresh coroutines instead of assuming one is still running.
            StopAllCoroutines();
            hpGradualUpdateCoroutine = null;
            hpDmgUpdateCoroutine = null;
            StartCoroutine(debugUpdate());
            isBoostButtonDown = false;

            rcvHpPercentage = 0;

            hpMainFillImage.fillAmount = 1f;
            hpDmgFillImage.fillAmount = 1f;
            hpDmgFillImage.gameObject.SetActive(false);

            rcvExpPercentage = 0;
            expFillImage.fillAmount = 0;
            expFillHighlightImage.fillAmount = 0;
            expFillHighlightImage.gameObject.SetActive(false);
            expMarkImage.rectTransform.anchoredPosition = new Vector2(0, -150);

            // The missile button exists only for ships with a launcher; its cooldown overlay is
            // hidden, so OnTargetStateChange can enable it later.
            uiMissileButton.gameObject.SetActive(Ship.DoesShipHaveMissileLauncher());
            uiMissileButton.interactable = Ship.DoesShipHaveMissileLauncher();
            uiMissileButtonOverlay.gameObject.SetActive(false);
            uiCannonButton.interactable = true;
            uiCannonButtonOverlay.gameObject.SetActive(false);
            overheatRecoveryButton.SetActive(false);

            boostButton.interactable = true;
            boostBtnOverlay.gameObject.SetActive(false);

            ingameMessage.text = string.Empty;
            inGameMessageAnimator.SetBool("ShowMessage", false);
            // A MessageShowTime already scheduled with Invoke is not a coroutine, so
            // StopAllCoroutines leaves it pending; when it fires it only hides the message again.
            isShowingMessage = false;

            // Normal blink speed; ExpBarGradual raises it to 4 only when the fill settles at
            // exactly 0.
            expBarAnimator.SetFloat("RunningLow", 1f);
        }

        /// <summary>
        /// Disabling HUD due to ship "death"
        /// </summary>
        void DisableHUD()
        {
            // Called when HP reaches 0. The buttons stay visible but are disabled, and the final
            // experience is stored in analytics.
            boostButton.interactable = false;
            uiCannonButton.interactable = false;
            uiMissileButton.interactable = false;

            overheatRecoveryButton.SetActive(false);

            // debugUpdate skips destroyed ships, so the final HP reading is written here.
            _debugShipHp.text = "0 / " + Ship.MaxHP;
            Controller<ESAnalytics>.Instance.experience = (int)Ship.Owner.Experience;
            ingameMessage.text = string.Empty;
            inGameMessageAnimator.SetBool("ShowMessage", false);
            // Rebind returns the message animator to its default state, so the box closes at once
            // instead of animating out.
            inGameMessageAnimator.Rebind();
            isShowingMessage = false;
        }

        /// <summary>
        /// Debug coroutine for World values update
        /// </summary>
        /// <returns></returns>
        IEnumerator debugUpdate()
        {
            // Runs until stopped by Reset's StopAllCoroutines or by deactivation. The realtime
            // wait keeps the refresh rate independent of time scale.
            while (true)
            {
                if (Ship != null)
                {
                    if (!Ship.IsDestroyed)
                    {
                        _debugShipHp.text = Ship.CurrentHPValue + " / " + Ship.MaxHP;
                        _debugShipHeat.text = Ship.CurrentHeatValue + " / " + Ship.ThermalMass;
                        _debugOwnerExp.text = Ship.Owner.Experience.ToString();
                        _debugOwnerScr.text = Ship.Owner.Score.ToString();
                        _debugBoostStatus.text = Ship.IsBoostActive ? "TRUE" : "FALSE";
                        _debugOverheatStatus.text = Ship.IsBoostOverheated ? "TRUE" : "FALSE";

                        if (Ship.IsBoostOverheated)
                        {
                            // The float cast avoids integer division: heat 30 with thermal mass
                            // 120 gives a fill of 0.25.
                            boostBtnOverlay.fillAmount = ((float)Ship.CurrentHeatValue / Ship.ThermalMass);
                        }
                    }
                }

                yield return new WaitForSecondsRealtime(_debugRefreshRate);
            }
        }
        /// <summary>
        /// Assigns in-game message
        /// </summary>
        public void ShowInGameMessage(string message, float time)
        {
            // The text is replaced at once, but the hide timer is not restarted while a message is
            // showing. A 5-second message sent 1 s into a 3-second one disappears 2 s later.
            ingameMessage.text = message;
            if (!isShowingMessage)
            {
                isShowingMessage = true;
                inGameMessageAnimator.SetBool("ShowMessage", true);
                // Invoke and CancelInvoke find the method by its string name, so renaming
                // MessageShowTime breaks the timer without a compile error.
                CancelInvoke("MessageShowTime");
                Invoke("MessageShowTime", time);
            }
        }

        /// <summary>
        /// Keeps at most one hide timer pending; MessageShowTime, Reset and DisableHUD clear it.
        /// </summary>
        bool isShowingMessage = false;
        private void MessageShowTime()
        {
            inGameMessageAnimator.SetBool("ShowMessage", false);
            isShowingMessage = false;
        }

        /// <summary>
        /// Centers gyro vertical value on user input
        /// </summary>
        public void CenterGyroscope()
        {
            // Confirms to the player, re-centres the gyro's vertical value and counts the action
            // in analytics.
            ShowInGameMessage("Gyroscope centered", 3);
            Controller<GyroController>.Instance.CenterVerticalValue();
            ESAnalytics.Instance.gyroCenters++;
        }
        /// <summary>
        /// Handles quitting Game
        /// </summary>
        public void Disconnect()
        {
            // The reason is set before the disconnect call.
            Controller<UIController>.Instance.leftReason = EXILE_SKIES_DEATH_REASON.LOGOUT;
            Controller<UIController>.Instance.DisconnectFromGameInstance();
        }
        #endregion

        #region EVENT VOIDS

        //Callback from ESClientWorld.Update()
        public void ClientWorldTick()
        {
            // Recovery clicks collected since the last tick are sent as one count, then cleared.
            // The counter is a byte, so more than 255 clicks between ticks wrap around.
            if (Ship.IsBoostOverheated)
            {
                if (overheatRecoveryClickCount > 0)
                {
                    Controller<UIController>.Instance.World.CompileOverheatManualRecovery(overheatRecoveryClickCount);
                    overheatRecoveryClickCount = 0;
                }
            }

            // The boost change is sent on every tick while the requested state differs from the
            // ship's reported state, until the two match.
            if (!Ship.IsBoostOverheated)
            {
                if (isBoostButtonDown != Ship.IsBoostActive)
                {
                    Controller<UIController>.Instance.World.CompileBoostStatusChangeMessage(isBoostButtonDown);
                }
            }
        }

        //Callback from ESClientWorld.ProcessArrivedStatPackage()
        public void ClientStatsGotUpdate(KKOwner client)
        {
            // A running bar animation is stopped, so the new one starts from wherever the fill
            // currently is.
            if (expGradualUpdateCoroutine != null)
            {
                StopCoroutine(expGradualUpdateCoroutine);
            }

            rcvExpPercentage = World.GetExpProgress();

            expBarAnimator.SetTrigger("Glow");
            // Coroutines cannot be started on an inactive object. In that case only the target is
            // stored, and the bar moves on a later update.
            if (gameObject.activeSelf)
            {
                expGradualUpdateCoroutine = StartCoroutine(ExpBarGradual());
            }
        }

        IEnumerator ExpBarGradual()
        {
            expFillHighlightImage.gameObject.SetActive(true);
            while (true)
            {
                yield return null;
                // Each frame closes about deltaTime × 2 of the remaining gap, roughly 3.3% at 60
                // fps. Once within 0.01 the fill snaps to the target.
                expFillImage.fillAmount = Mathf.Lerp(expFillImage.fillAmount, rcvExpPercentage, Time.deltaTime * 2f);
                expFillHighlightImage.fillAmount = expFillImage.fillAmount;

                float diff = Mathf.Abs(expFillImage.fillAmount - rcvExpPercentage);

                float initialPos = -152f;
                float endPos = 0f;
                // This maps fill 0..1 to y -152..0; a fill of 0.5 gives -152 + 76 = -76.
                float nPos = initialPos - (initialPos - endPos) * expFillImage.fillAmount;
                expMarkImage.rectTransform.anchoredPosition = new Vector2(0, nPos);
                if (diff < 0.01f)
                {
                    expFillImage.fillAmount = rcvExpPercentage;
                    break;
                }

            }
            expFillHighlightImage.gameObject.SetActive(false);
            expGradualUpdateCoroutine = null;

            // The bar turns critical when the settled fill is at or below criticalExpVal. Blink
            // speed is 4 only at exactly zero and 1 otherwise.
            expBarAnimator.SetBool("Critical", (expFillImage.fillAmount <= criticalExpVal));
            float animMult = expFillImage.fillAmount == 0 ? 4f : 1f;
            expBarAnimator.SetFloat("RunningLow", animMult);
        }


        //Callback from ESClientWorld.ProcessArrivedShipHpPackage()
        public void ClientShipHPGotUpdated(ushort newHpValue)
        {
            // hpDiff is taken against Ship.CurrentHPValue, so it is nonzero only if this runs
            // before the ship stores newHpValue; a zero diff takes the healing branch.
            if (Ship == null)
            {
                return;
            }
            if (newHpValue == 0)
            {
                // At zero HP the controls are disabled first; the bar below still animates down to
                // 0.
                DisableHUD();
            }

            // Example: HP 80 → 70 with MaxHP 100 gives diff -10. The main fill drops to 0.7 at
            // once, the damage bar starts at 0.8 and fades, and the device vibrates because -10 <
            // -5.
            int hpDiff = newHpValue - Ship.CurrentHPValue;
            bool isTakingDamage = hpDiff < 0;

            float currentHpPercentage = (float)Ship.CurrentHPValue / (float)Ship.MaxHP;
            float newHealthPercentage = (newHpValue == 0) ? 0 : ((float)newHpValue / (float)Ship.MaxHP);

            rcvHpPercentage = newHealthPercentage;

            if (isTakingDamage)
            {
                // Only hits of more than 5 HP vibrate, and only when vibration is enabled.
                if (hpDiff < -5)
                {
                    if (ApplicationController.Vibration)
                    {
                        Handheld.Vibrate();
                        Controller<ESAnalytics>.Instance.vibrationCount++;
                    }
                }

                hpMainFillImage.fillAmount = newHealthPercentage;
                // If a damage fade is already running, it is not restarted; the damage bar keeps
                // the fraction from the earlier hit.
                if (hpDmgUpdateCoroutine == null)
                {
                    hpDmgFillImage.gameObject.SetActive(true);
                    hpDmgFillImage.fillAmount = currentHpPercentage;
                    hpDmgUpdateCoroutine = StartCoroutine(HpDecreaseCoroutine());
                }
            }
            else
            {
                // Any non-negative change, including zero, lands here. A running increase
                // coroutine is left alone and picks up the new rcvHpPercentage on its next frame.
                hpDmgFillImage.gameObject.SetActive(false);
                if (hpGradualUpdateCoroutine == null)
                {
                    hpGradualUpdateCoroutine = StartCoroutine(HpIncreaseCoroutine());
                }
            }
        }

        IEnumerator HpDecreaseCoroutine()
        {
            float dmgBarAnimTime = 0f;
            Color pColor = hpDmgFillImage.color;
            // The fade lasts 1.5 s, but alpha is multiplied per frame, so the result depends on
            // frame rate: about 90 frames at 60 fps leave alpha near 0.16.
            while (dmgBarAnimTime < 1.5f)
            {
                yield return null;
                dmgBarAnimTime += Time.deltaTime;

                pColor.a *= 0.98f;
                hpDmgFillImage.color = pColor;
            }

            // Alpha is restored so the next hit starts with an opaque damage bar.
            pColor.a = 1f;
            hpDmgFillImage.color = pColor;

            hpDmgFillImage.gameObject.SetActive(false);
            hpDmgUpdateCoroutine = null;
        }

        IEnumerator HpIncreaseCoroutine()
        {
            hpBarAnimator.SetBool("Glow", true);
            // Ends on an exact match or once within 0.01; the bar glows only while it is moving.
            while (rcvHpPercentage != hpMainFillImage.fillAmount)
            {
                yield return null;
                hpMainFillImage.fillAmount = Mathf.Lerp(hpMainFillImage.fillAmount, rcvHpPercentage, Time.deltaTime * 2f);
                float diff = Mathf.Abs(hpMainFillImage.fillAmount - rcvHpPercentage);
                if (diff < 0.01f)
                {
                    hpMainFillImage.fillAmount = rcvHpPercentage;
                    break;
                }
            }
            hpBarAnimator.SetBool("Glow", false);
            hpGradualUpdateCoroutine = null;
        }

        [NonSerialized]
        byte overheatRecoveryClickCount;
        /// <summary>
        /// When true, shows the recovery button and heat overlay and disables boost; false reverses
        /// that. Either way, pending recovery clicks are discarded.
        /// </summary>
        public void OverheatRecoveryUI(bool state)
        {
            overheatRecoveryButton.SetActive(state);
            boostBtnOverlay.gameObject.SetActive(state);

            overheatRecoveryClickCount = 0;

            boostButton.interactable = !state;
        }

        public void OverheatRecoveryClick()
        {
            // Clicks count only while overheated; they are flushed by ClientWorldTick.
            if (!Ship.IsBoostOverheated)
                return;

            Controller<SoundController>.Instance.PlayHeatRepairSE();
            ESAnalytics.Instance.repairClicks++;
            overheatRecoveryClickCount++;
        }

        public void OnTargetStateChange(bool isShootable, bool mainTarget)
        {
            // During a cannon reload, target changes update neither button, including the missile
            // one.
            if (isCannonCooldown)
                return;

            uiCannonButton.interactable = isShootable;
            // The missile button needs a main target and no visible reload overlay.
            uiMissileButton.interactable = mainTarget && !uiMissileButtonOverlay.gameObject.activeSelf;
        }

        public void SetCannonButtonReloadState(bool isInCooldown)
        {
            // Repeated calls with the same state are ignored, so at most one cannon cooldown
            // coroutine is started per reload.
            if (isInCooldown == isCannonCooldown)
            {
                return;
            }
            isCannonCooldown = isInCooldown;
            if (isInCooldown)
            {
                cannonReloadCoroutine = StartCoroutine(CannonButtonCooldown());
            }
            else
            {
                if (cannonReloadCoroutine != null)
                {
                    StopCoroutine(cannonReloadCoroutine);
                    cannonReloadCoroutine = null;
                    uiCannonButtonOverlay.gameObject.SetActive(false);
                }

                // CannonButtonCooldown ends with the button still disabled; only this call with
                // false re-enables it.
                uiCannonButton.interactable = true;
            }
        }

        IEnumerator CannonButtonCooldown()
        {
            uiCannonButton.interactable = false;
            uiCannonButtonOverlay.fillAmount = 1;
            uiCannonButtonOverlay.gameObject.SetActive(true);

            float pTime = 0;
            // CannonReloadTime is read each frame, and the fill runs from 1 to 0: with a 2 s
            // reload, the fill is 0.75 after 0.5 s.
            while (pTime < Ship.CannonReloadTime)
            {
                yield return null;
                pTime += Time.deltaTime;
                uiCannonButtonOverlay.fillAmount = 1f - (pTime / Ship.CannonReloadTime);
            }

            uiCannonButtonOverlay.gameObject.SetActive(false);
        }

        public void SetMissileButtonReloadState(bool isInCooldown)
        {
            // No handle is kept here. False hides the overlay, but a running MissileButtonCooldown
            // keeps setting its fill and hides it again at the end; each true starts another
            // coroutine.
            if (isInCooldown)
            {
                StartCoroutine(MissileButtonCooldown());
            }
            else
            {
                uiMissileButtonOverlay.fillAmount = 1;
                uiMissileButtonOverlay.gameObject.SetActive(false);
            }
        }

        IEnumerator MissileButtonCooldown()
        {
            uiMissileButton.interactable = false;
            uiMissileButtonOverlay.fillAmount = 1;
            uiMissileButtonOverlay.gameObject.SetActive(true);
            float pTime = 0;
            // The reload time is read once, so a change during the reload does not affect this
            // countdown.
            float missileReloadTime = Ship.MissileReloadTime;
            while (pTime < missileReloadTime)
            {
                yield return null;
                pTime += Time.deltaTime;
                uiMissileButtonOverlay.fillAmount = 1f - (pTime / missileReloadTime);
            }

            uiMissileButtonOverlay.gameObject.SetActive(false);
        }

        IEnumerator BoostActivateClick()
        {
            // A release within 0.1 s stops this coroutine through SetBoostRequest(false), so taps
            // shorter than that never request boost.
            yield return new WaitForSecondsRealtime(0.1f);
            isBoostButtonDown = true;
        }

        public void SetBoostRequest(bool IsActivate)
        {
            if (Controller<UIController>.Instance.World == null)
            {
                return;
            }

            // Every request first clears the requested state; an overheated request only shows the
            // message and leaves the propeller visual unchanged.
            isBoostButtonDown = false;

            if (Ship.IsBoostOverheated)
            {
                ShowInGameMessage(ESGameMessages.ERROR_BOOST_IS_OVERHEATED, 2);
                return;
            }

            Controller<ESAnalytics>.Instance.boostClicks++;
            Ship.SetPropellerBoostVisual(IsActivate);
            if (boostClickCoroutine != null)
            {
                StopCoroutine(boostClickCoroutine);
            }

            if (IsActivate)
            {
                boostClickCoroutine = StartCoroutine(BoostActivateClick());
            }
        }
        #endregion
    }
}
