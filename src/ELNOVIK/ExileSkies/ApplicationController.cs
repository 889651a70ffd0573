/*
 * Holds the app-wide settings and startup steps. Awake sets frame pacing and loads the audio,
 * vibration and Y-axis settings from PlayerPrefs into static fields, and shortly afterwards pushes
 * the volumes and version label into the sound and UI controllers. Other code reads the settings
 * through the static properties without needing an instance. When the app is paused during a
 * match, it records the reason and disconnects through the UI controller. AutoJoin toggles a
 * coroutine that keeps joining matches under a random name, flying with forced gyro data and
 * shooting while a ship exists.
 */
namespace ELNOVIK.ExileSkies
{
    using System.Collections;
    using UnityEngine;
    using System;

    [Serializable]
    public sealed class ApplicationController : Controller<ApplicationController>
    {
        [Space(5f)]
        [Header("### Global setting")]
        [SerializeField]
        private string applicationNode = "203.0.113.10:8080";
        
        /// <summary>
        /// True while the automatic loop should keep starting new rounds; AutoPlayC checks it only
        /// between rounds.
        /// </summary>
        private bool IsAutoConnectActive;

        private static float settingBGMVolume = 0.5f;

        public static float BGMVolume => ApplicationController.settingBGMVolume;

        private static float settingSFXVolume = 0.5f;

        public static float SFXVolume => ApplicationController.settingSFXVolume;
        private static bool settingsVibration = true;

        public static bool Vibration => ApplicationController.settingsVibration;
        /// <summary>
        /// Starts at 1, but LoadSettings sets it to -1 when the saved switch is 1 or missing.
        /// </summary>
        private static float settingsYInvert = 1f;

        public static float YInvert => ApplicationController.settingsYInvert;

        public string Node => applicationNode;

        public string Platform => "and";
        
        protected override void Awake()
        {
            base.Awake();
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 1;
            LoadSettings();
            // Running DelayAwake after a short delay lets the controllers it reaches through
            // Instance finish their own Awake first.
            Invoke("DelayAwake", 0.01f);

            if(Platform == "uuu")
            {
                Screen.SetResolution(120, 80, false);
                Invoke("AutoJoin", 7f);
            }
        }

        private void DelayAwake()
        {
            Controller<GyroController>.Instance.Initialize();
            Controller<SoundController>.Instance.ChangeBGMSoundVolume(ApplicationController.settingBGMVolume);
            Controller<SoundController>.Instance.ChangeSFXSoundVolume(ApplicationController.settingSFXVolume);
            Controller<UIController>.Instance.SetApplicationLabel(Controller<VersionController>.Instance.Version);
        }
        
        /// <summary>
        /// Missing keys fall back to 0.5 volume, vibration on and the invert switch on. Example: a
        /// saved _yAxisInvertSwitch of 0 gives YInvert 1, while 1 or no key gives -1, so the stored
        /// switch is a flag and the property is a multiplier.
        /// </summary>
        public static void LoadSettings()
        {
            ApplicationController.settingBGMVolume = PlayerPrefs.GetFloat("_bgmSoundVolume", 0.5f);
            ApplicationController.settingSFXVolume = PlayerPrefs.GetFloat("_sfxSoundVolume", 0.5f);
            ApplicationController.settingsVibration = PlayerPrefs.GetInt("_vibrationSwitch", 1) == 1;
            ApplicationController.settingsYInvert = ((PlayerPrefs.GetInt("_yAxisInvertSwitch", 1) == 1) ? (-1f) : (1f));
        }
        
        /// <summary>
        /// Unity calls this with true when the app goes to the background; outside a match World is
        /// null and nothing happens.
        /// </summary>
        private void OnApplicationPause(bool isPaused)
        {
            if(isPaused && Controller<UIController>.Instance.World != null)
            {
                // The reason must be set before disconnecting, because DisconnectFromGameInstance
                // picks its message from leftReason.
                Controller<UIController>.Instance.leftReason = EXILE_SKIES_DEATH_REASON.APP_ENTERED_BG;
                Controller<UIController>.Instance.DisconnectFromGameInstance();
            }
        }

        /// <summary>
        /// Each call flips the loop on or off and returns the new state. Turning it off does not
        /// end a round in progress, since AutoPlayC checks the flag only before the next round.
        /// </summary>
        public bool AutoJoin()
        {
            if(!IsAutoConnectActive)
            {
                IsAutoConnectActive = true;
                // Unity's integer Range excludes the maximum, so names run from AutoBot_1000 to
                // AutoBot_9998.
                Controller<UIController>.Instance.LobbyUI.plUsername = "AutoBot_" + UnityEngine.Random.Range(1000, 9999);
                StartCoroutine(AutoPlayC());
            }
            else
            {
                IsAutoConnectActive = false;
            }

            return IsAutoConnectActive;
        }

        private IEnumerator AutoPlayC()
        {
            yield return null;
            while(IsAutoConnectActive)
            {
                Controller<UIController>.Instance.LobbyUI.InitConnect();
                float randPlayTime = UnityEngine.Random.Range(15f, 30f);
                float ptime = 0f;

                yield return new WaitForSecondsRealtime(2f);

                // Each pass feeds gyro data and adds 2 to ptime for each 2-second wait. Example:
                // with randPlayTime 17.3, ptime reaches 18 on the ninth pass, so a round lasts
                // about 20 seconds including the first wait. It ends earlier once World becomes
                // null.
                while(true)
                {
                    Controller<GyroController>.Instance.FeedForcedGyroData();
                    ptime += 2;
                    yield return new WaitForSecondsRealtime(2f);

                    if(ptime > randPlayTime)
                    {
                        break;
                    }

                    if(Controller<UIController>.Instance.World == null)
                    {
                        break;
                    }

                    if(Controller<UIController>.Instance.Ship != null)
                    {
                        Controller<UITargetingController>.Instance.SendShootRequest();
                    }
                }

                // A round that ran its full time leaves through the battle UI. A round whose world
                // has already ended only needs the lobby shown again.
                if(Controller<UIController>.Instance.World != null)
                {
                    Controller<UIController>.Instance.BattleUI.Disconnect();
                }
                else
                {
                    Controller<UIController>.Instance.ShowLobby(true);
                }

                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(10f, 15f));
            }

            yield break;
        }
    }
}
