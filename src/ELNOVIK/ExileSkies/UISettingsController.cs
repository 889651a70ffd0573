/*
 * Drives the settings panel. Show activates it and copies the current application settings into
 * two volume sliders and two toggles, and the sliders push volume changes to the sound controller
 * as they move. Hide writes all four values to PlayerPrefs and then asks ApplicationController to
 * reload its settings. Opening and closing run through an Animator, and its ShowCredits flag marks
 * an open credits view that Hide closes first. The real time between Show and the saving Hide is
 * added to an analytics counter.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ELNOVIK.ExileSkies {
    [Serializable]
    public sealed class UISettingsController: MonoBehaviour {
        [Space(5f)]
        [Header("### Links ###")]
        [SerializeField]
        Animator
            uiAnimator;
        [Space(5f)]
        [Header("### Sliders ###")]
        [SerializeField]
        Slider
            soundBGMVolume;
        [SerializeField]
        Slider
            soundSFXVolume;
        [Space(5f)]
        [Header("### Toggles ###")]
        [SerializeField]
        Toggle
            vibrationToggle;
        [SerializeField]
        Toggle
            invertYToggle;

        /// <summary>
        /// Timestamp taken in Show; realtimeSinceStartup ignores Time.timeScale, so time spent here
        /// is measured even if the game's time scale is changed.
        /// </summary>
        [NonSerialized]
        float
            openTime;

        public Animator UiAnimator {
            get { return uiAnimator; }
        }
        public Slider SoundBGMVolume {
            get { return soundBGMVolume; }
        }
        public Slider SoundSFXVolume {
            get { return soundSFXVolume; }
        }
        public Toggle VibrationToggle {
            get { return vibrationToggle; }
        }
        public Toggle InvertYToggle {
            get { return invertYToggle; }
        }

        public void Show() {
            gameObject.SetActive(true);
            LoadSettings();
            openTime = Time.realtimeSinceStartup;
        }
        /// <summary>
        /// With credits open, Hide only clears the flag and returns, so a full close takes two
        /// calls: the first leaves credits, the second saves and closes. Each saving call adds the
        /// time since the last Show to the analytics total.
        /// </summary>
        public void Hide() {
            if (uiAnimator.GetBool("ShowCredits")) {
                uiAnimator.SetBool("ShowCredits", false);
                return;
            }
            SaveSettings();
            uiAnimator.SetTrigger("Close");
            Controller<ESAnalytics>.Instance.timeSpentInSettings += Time.realtimeSinceStartup - openTime;
        }

        public void ShowCredits() {
            uiAnimator.SetBool("ShowCredits", true);
        }

        /// <summary>
        /// Toggles are stored as 1 or 0 ints, and ApplicationController.LoadSettings is called only
        /// after all four keys are written.
        /// </summary>
        private void SaveSettings() {
            PlayerPrefs.SetFloat("_bgmSoundVolume", soundBGMVolume.value);
            PlayerPrefs.SetFloat("_sfxSoundVolume", soundSFXVolume.value);
            PlayerPrefs.SetInt("_vibrationSwitch", vibrationToggle.isOn ? 1 : 0);
            PlayerPrefs.SetInt("_yAxisInvertSwitch", invertYToggle.isOn ? 1 : 0);
            ApplicationController.LoadSettings();
            Controller<SoundController>.Instance.PlayUICancel();
        }

        /// <summary>
        /// Mirrors SaveSettings from ApplicationController's values; the invert toggle is on only
        /// when YInvert equals exactly -1.
        /// </summary>
        private void LoadSettings() {
            soundBGMVolume.value = ApplicationController.BGMVolume;
            soundSFXVolume.value = ApplicationController.SFXVolume;
            vibrationToggle.isOn = ApplicationController.Vibration;
            invertYToggle.isOn = ApplicationController.YInvert == -1f;
        }

        /// <summary>
        /// Applies the slider value at once as a preview; it is kept only when Hide saves it.
        /// </summary>
        public void ChangeBGMVolume() {
            Controller<SoundController>.Instance.ChangeBGMSoundVolume(soundBGMVolume.value);
        }
        public void ChangeSFXVolume() {
            Controller<SoundController>.Instance.ChangeSFXSoundVolume(soundSFXVolume.value);
        }

        void OnShowComplete() { }
        /// <summary>
        /// Hide only fires the Close trigger, so the panel object stays active until this
        /// deactivates it.
        /// </summary>
        void OnHideComplete() {
            gameObject.SetActive(false);
        }

        #region UI Handlers
        public void PlayClickSound() {
            Controller<SoundController>.Instance.PlayUIClick();
        }
        public void PlayCheckSound() {
            Controller<SoundController>.Instance.PlayUICheck();
        }

        /// <summary>
        /// Plays the cancel sound and does nothing else.
        /// </summary>
        public void ClearCache() {
            Controller<SoundController>.Instance.PlayUICancel();
        }
        #endregion
    }
}
