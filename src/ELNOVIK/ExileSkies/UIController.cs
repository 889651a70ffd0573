/*
 * Switches between lobby, loading popup, battle, settings and tutorial, and runs the connection to
 * the game server. Connect shows the loading popup. RequestGameInstance then checks internet
 * access, checks that the node answers, and posts a random token and the client version to the
 * gateway. On success it hands the returned payload to the network client. SetReferences fills
 * World and Ship during a match, and ShowLobby or the disconnect path clears them, so other
 * controllers treat a non-null World as being in a match. isConnecting and isDisconnecting keep
 * repeated calls from starting a second connect or disconnect.
 */
namespace ELNOVIK.ExileSkies
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Networking;
    using System.Collections;
    using System;
    using DRAVOLIN.Networking.Client;
    using DRAVOLIN.Networking;
    using System.Text;

    [Serializable]
    public sealed class UIController : Controller<UIController>
    {
        [Space(5f)]
        [Header("### Sub Controllers Links ###")]
        [SerializeField]
        private UILobbyController lobbyUI;
        [SerializeField]
        private UIBattleController battleUI;
        [SerializeField]
        private UISettingsController settingsUI;
        [SerializeField]
        private UIPopupController popupUI;
        [SerializeField]
        private UITargetingController targetCtrl;
        [SerializeField]
        private UITutorialController tutorialCtrl;
        [Space(5f)]
        [Header("### Net related")]
        [Space(5f)]
        [Header("### UI Related")]
        [SerializeField]
        private Canvas rootCanvas;
        [SerializeField]
        private Text applicationVersionLabel;
        [Space(5f)]
        [Header("### DIALOG BOX")]
        [SerializeField]
        private GameObject dialogObj;
        [SerializeField]
        private Text dialogText;

        [NonSerialized]
        private Action dialogBtnAction;
        /// <summary>
        /// Network client found on a parent object in Awake; used for pool setup, connecting and
        /// disconnecting.
        /// </summary>
        [NonSerialized]
        private KKUClient clientLib;
        [NonSerialized]
        private ESClientWorld world;
        [NonSerialized]
        private ESShipClient ship;
        /// <summary>
        /// Set by Connect and cleared whenever a request ends, including through ShowLobby, so a
        /// second Connect during a request is ignored.
        /// </summary>
        [NonSerialized]
        private bool isConnecting;
        [NonSerialized]
        private bool isDisconnecting;
        
        public UILobbyController LobbyUI => lobbyUI;

        public UIBattleController BattleUI => battleUI;

        public UISettingsController SettingsUI => settingsUI;

        public UIPopupController PopupUI => popupUI;

        public UITargetingController TargetCtrl => targetCtrl;

        public UITutorialController TutorialCtrl => tutorialCtrl;

        /// <summary>
        /// Set before a disconnect so DisconnectFromGameInstance can choose its message;
        /// aggressorName fills the name into the hit and collision messages.
        /// </summary>
        [HideInInspector]
        public EXILE_SKIES_DEATH_REASON leftReason = EXILE_SKIES_DEATH_REASON.UNKNOWN;
        [HideInInspector]
        public string aggressorName = string.Empty;

        public Canvas RootCanvas => rootCanvas;

        public ESClientWorld World => world;

        public ESShipClient Ship => ship;
        
        protected override void Awake()
        {
            base.Awake();
            // Only the lobby is meant to be visible at start, and DelayLaunch shows it.
            battleUI.gameObject.SetActive(false);
            settingsUI.gameObject.SetActive(false);
            popupUI.gameObject.SetActive(false);

            clientLib = GetComponentInParent<KKUClient>();
            StartCoroutine(DelayLaunch());
        }

        /// <summary>
        /// Waits one frame before InitPool and another before showing the lobby, so both run after
        /// this frame's Awake calls.
        /// </summary>
        private IEnumerator DelayLaunch()
        {
            yield return null;

            clientLib.InitPool();

            yield return null;

            lobbyUI.Show(false);
        }

        public void SetApplicationLabel(string appVersion)
        {
            applicationVersionLabel.text = appVersion;
        }

        /// <summary>
        /// Returns to the idle lobby state: clears World and Ship, resets camera and gyro, and
        /// clears isConnecting so Connect works again. Error paths pass false for showScore and the
        /// end of a match passes true.
        /// </summary>
        public void ShowLobby(bool showScore)
        {
            battleUI.gameObject.SetActive(false);
            settingsUI.gameObject.SetActive(false);
            ship = null;
            world = null;

            popupUI.Hide(null);

            Controller<CameraController>.Instance.Unset();
            Controller<GyroController>.Instance.Disable();
            lobbyUI.Show(showScore);
            isConnecting = false;
        }

        public void ShowBattle()
        {
            battleUI.gameObject.SetActive(true);
            battleUI.Show();
        }

        public void DelayReturnToLobby()
        {
            StartCoroutine(DelayReturn());
        }

        /// <summary>
        /// A realtime wait, so a changed time scale does not stretch it.
        /// </summary>
        private IEnumerator DelayReturn()
        {
            yield return new WaitForSecondsRealtime(2f);
            DisconnectFromGameInstance();
        }

        /// <summary>
        /// leftReason is reset so a reason from the previous match does not carry over. The request
        /// starts inside the popup callback, after the lobby object is hidden.
        /// </summary>
        public void Connect()
        {
            if(isConnecting)
            {
                return;
            }

            isConnecting = true;
            lobbyUI.Hide();
            leftReason = EXILE_SKIES_DEATH_REASON.UNKNOWN;

            popupUI.Show(delegate()
            {
                lobbyUI.HideObject();
                DoConnect();
            });
            popupUI.ChangeLoadingText("Now loading...");
        }

        /// <summary>
        /// Does not set isConnecting or contact the server. The popup callback shows the tutorial
        /// and then hides the popup.
        /// </summary>
        public void LaunchTutorial()
        {
            lobbyUI.Hide();
            Controller<SoundController>.Instance.PlayGameLoading();
            
            popupUI.Show(delegate()
            {
                lobbyUI.HideObject();
                tutorialCtrl.Show();
                popupUI.Hide(null);
            });
            popupUI.ChangeLoadingText("Now loading...");
        }

        /// <summary>
        /// Hides the battle UI and stops the music at once, while the client disconnect and
        /// teardown run in the popup callback. Errors from the client's Disconnect are only logged,
        /// and the finally block still stops the world, clears references, stops the camera and
        /// shows the lobby.
        /// </summary>
        public void DisconnectFromGameInstance()
        {
            if(isDisconnecting)
            {
                return;
            }

            isDisconnecting = true;
            battleUI.Hide();
            Controller<SoundController>.Instance.StopAllBGM();

            popupUI.Show(delegate()
            {
                try
                {
                    clientLib.Disconnect();
                }
                catch(Exception ex) { Debug.LogWarning("Errors: " + ex); }
                finally
                {
                    world.Stop();
                    world = null;
                    ship = null;
                    Controller<CameraController>.Instance.Stop();
                    ShowLobby(true);
                }
            });

            string wMessage = string.Empty;
            // Reasons without a case, such as UNKNOWN, leave the message empty.
            switch(leftReason)
            {
                case EXILE_SKIES_DEATH_REASON.CANNON_HIT:
                    wMessage = "Shot down by " + aggressorName + "'s cannons!";
                    break;
                
                case EXILE_SKIES_DEATH_REASON.MISSILE_HIT:
                    wMessage = "Shot down by a missle from " + aggressorName + "!";
                    break;

                case EXILE_SKIES_DEATH_REASON.ENGINE_MELTDOWN:
                    wMessage = "Ship destroyed by engine meltdown!";
                    break;
                
                case EXILE_SKIES_DEATH_REASON.ENGINE_OVERHEAT_DAMAGE:
                    wMessage = "Ship destroyed from engine overheat!";
                    break;

                case EXILE_SKIES_DEATH_REASON.LAND_COLLISION:
                    wMessage = "Ship destroyed by collision with the ground!";
                    break;

                case EXILE_SKIES_DEATH_REASON.SHIP_COLLISION:
                    wMessage = "Ship crashed into " + aggressorName + "'s ship!";
                    break;

                case EXILE_SKIES_DEATH_REASON.LOGOUT:
                    wMessage = "Back/Quit button pressed. Returning to main menu.";
                    break;

                case EXILE_SKIES_DEATH_REASON.TIMEOUT:
                    wMessage = "Connection to the game server lost.";
                    break;

                case EXILE_SKIES_DEATH_REASON.EXP_DEDUCTION:
                    wMessage = "Ship ran out of yellow floating energy.";
                    break;

                case EXILE_SKIES_DEATH_REASON.APP_ENTERED_BG:
                    wMessage = "The application was suspended. Returning to main menu.";
                    break;

                case EXILE_SKIES_DEATH_REASON.DISCONNECT:
                    wMessage = "Got disconnected.";
                    break;
            }

            // The same reason goes to analytics, and both guard flags are cleared when this method
            // returns.
            Controller<ESAnalytics>.Instance.endReason = leftReason;
            popupUI.ChangeLoadingText(wMessage);
            isDisconnecting = false;
            isConnecting = false;
        }

        public void ShowSettingsPopup()
        {
            settingsUI.Show();
        }

        public void SetReferences(ESClientWorld world, ESShipClient ship)
        {
            this.world = world;
            this.ship = ship;
        }

        /// <summary>
        /// Runs the stored action at most once per dialog, then clears it and closes the dialog.
        /// </summary>
        public void DialogOk()
        {
            if(dialogBtnAction != null)
            {
                dialogBtnAction();
            }

            dialogBtnAction = null;
            dialogObj.SetActive(false);
        }

        /// <summary>
        /// Builds a 256-character token from 256 bytes of a cryptographic generator, mapping each
        /// byte to the 62-character alphabet by remainder. Example: a byte of 200 gives 200 % 62 =
        /// 14, the letter O.
        /// </summary>
        private string GenerateToken()
        {
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            char[] stringChars = new char[256];
            byte[] randomBytes = new byte[256];

            using(var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(randomBytes);
            }

            for (int i = 0; i < 256; i++)
            {
                stringChars[i] = chars[randomBytes[i] % chars.Length];
            }

            return new string(stringChars);
        }

        private IEnumerator RequestGameInstance()
        {
            // Reachability check against an external site. Any error, including an HTTP error
            // status, stops the attempt with the internet message.
            UnityWebRequest conCheck = UnityWebRequest.Get("https://www.google.com");

            yield return conCheck.SendWebRequest();

            if(conCheck.isNetworkError || conCheck.error != null)
            {
                popupUI.ChangeLoadingText("Could not connect to the internet. Please confirm your connection settings and try again.");
                ShowLobby(false);
                yield break;
            }
            
            conCheck = UnityWebRequest.Get("http://" + Controller<ApplicationController>.Instance.Node);
            yield return conCheck.SendWebRequest();
 
            // Only a network error counts here, so an HTTP error status from the node still moves
            // on to the gateway post.
            if(conCheck.isNetworkError)
            {
                popupUI.ChangeLoadingText("The Game Server is unavailable. Please try again later.");
                ShowLobby(false);
                yield break;
            }
            
            // The form carries vp, a fresh token; pl, fixed at 1; and clVersion from
            // VersionController.
            WWWForm gwPostForm = new WWWForm();
            gwPostForm.AddField("vp", GenerateToken());
            gwPostForm.AddField("pl", "1");
            gwPostForm.AddField("clVersion", Controller<VersionController>.Instance.Version);

            UnityWebRequest www = UnityWebRequest.Post("http://" + Controller<ApplicationController>.Instance.Node + "/inner_gw.php", gwPostForm);
            yield return www.SendWebRequest();
 
            // An empty response body is treated as a failure, the same as a network error.
            if(www.isNetworkError || string.IsNullOrEmpty(www.downloadHandler.text))
            {
                popupUI.ChangeLoadingText("Unknown error occured while connecting to game server.");
                ShowLobby(false);
            }
            else
            {
                NodeResponse nodeResponse;
                // JsonUtility throws ArgumentException on text it cannot parse, which is reported
                // as a generic error.
                try
                {
                    nodeResponse = JsonUtility.FromJson<NodeResponse>(www.downloadHandler.text);
                }
                catch(ArgumentException)
                {
                    popupUI.ChangeLoadingText("Unknown error occured while connecting to game server.");
                    ShowLobby(false);
                    yield break;
                }

                // Code 0 passes Payload to the network client with UIConnectOk and UIConnectFail
                // as callbacks, and sends the session report. Code -5 opens the dialog, whose OK
                // button opens Payload as a URL. Any other code shows the code and message; for
                // example, 2 gives "2 : " followed by the message.
                switch(nodeResponse.Code)
                {
                    case 0:
                        clientLib.Connect(nodeResponse.Payload, new Action(UIConnectOk), new Action<string>(UIConnectFail));
                        StartCoroutine(lobbyUI.SendUData("esNData", Controller<ESAnalytics>.Instance.CompileSessionReport()));

                        // Cleared as soon as the connect starts, before either callback runs.
                        isConnecting = false;
                        yield break;
                        

                    case -5:
                        dialogObj.SetActive(true);
                        dialogText.text = nodeResponse.Message;
                        dialogBtnAction = delegate()
                        {
                            Application.OpenURL(nodeResponse.Payload);
                        };

                        popupUI.ChangeLoadingText("Update is required");
                        ShowLobby(false);
                        yield break;

                    default:
                        popupUI.ChangeLoadingText(nodeResponse.Code + " : " + nodeResponse.Message);
                        ShowLobby(false);
                        yield break;
                }
            }
        }

        private void DoConnect()
        {
            StartCoroutine(RequestGameInstance());
        }

        private void UIConnectOk()
        {
            isConnecting = false;
        }

        /// <summary>
        /// Shows the client's error text on the popup and returns to the lobby without the score.
        /// </summary>
        private void UIConnectFail(string error)
        {
            popupUI.ChangeLoadingText(error);
            ShowLobby(false);
        }

        /// <summary>
        /// Per-tick and stats updates are forwarded to the battle UI.
        /// </summary>
        public void ClientWorldTick()
        {
            battleUI.ClientWorldTick();
        }

        public void ClientStatsGotUpdated(KKOwner owner)
        {
            battleUI.ClientStatsGotUpdate(owner);
        }
    }
}
