/*
 * Runs the lobby screen. Show displays the agreement panel until a marker file exists, picks the
 * battle button sprite by tutorial completion and restores the saved username; with scores, it
 * also shows the last round's score and rank and uploads an analytics report. Hints cycle once the
 * show animation calls OnShowComplete. Hide starts the close animation, whose event calls
 * HideObject to deactivate the object and stop its coroutines. InitConnect stores the username and
 * then either launches the tutorial or connects.
 */
using UnityEngine;
using UnityEngine.UI;
using DRAVOLIN.Networking;
using System.Collections;
using System.Text;
using DRAVOLIN.Memory;
using UnityEngine.Networking;
using System.IO;
using System;

namespace ELNOVIK.ExileSkies
{
    [Serializable]
    public sealed class UILobbyController : MonoBehaviour
    {
        #region PRIVATE VARIABLES
        [Space(5)]
        [Header("### HINT TEXT")]
        [SerializeField]
        private Text hintTextTitle;
        [SerializeField]
        private Text hintText;
        /// <summary>
        /// Realtime seconds between hint index advances in HintUpdate.
        /// </summary>
        [SerializeField]
        [Range(1f, 10f)]
        private float hintTextRefreshRate = 5;
        /// <summary>
        /// Parallel arrays. hintCount comes from hintTitles, and Show reads index 0 of both, so
        /// each needs at least one entry and hintTexts at least as many as hintTitles.
        /// </summary>
        [SerializeField]
        private string[] hintTitles = new string[0];
        [SerializeField]
        private string[] hintTexts = new string[0];

        [Space(5)]
        [Header("### Label Links ###")]
        [SerializeField]
        private Animator lobbyAnimator;
        #endregion

        #region INTERFACE VARIABLES
        [Space(5)]
        [Header("### Label Links ###")]
        [SerializeField]
        Text lastRoundScore;
        public Text LastRoundScore
        {
            get { return lastRoundScore; }
        }

        [SerializeField]
        Text bestRankPosition;
        public Text BestRankPosition
        {
            get { return bestRankPosition; }
        }

        [SerializeField]
        InputField username;

        [SerializeField]
        GameObject uiAgreementsPanel;

        [SerializeField]
        Toggle uiToggleButton;

        [SerializeField]
        Button uiAgreementButton;
        #endregion

        #region TITLE IMAGE
        [SerializeField]
        Image toBattleImageButton;
        [SerializeField]
        Sprite[] toBattleSprites;
        #endregion

        #region PRIVATE VARIABLES
        /// <summary>
        /// Realtime at Show; Hide adds the elapsed time to the analytics lobby total.
        /// </summary>
        [NonSerialized]
        float openTime;
        [NonSerialized]
        int hintIndex, hintCount;
        #endregion

        #region INTERFACE METHODS
        public string plUsername = string.Empty;
        /// <summary>
        /// Show UI Elements
        /// </summary>
        public void Show(bool withScores = false)
        {
            Controller<SoundController>.Instance.PlayIntro();
            // Agreement is recorded only by the marker file's presence; until it exists the
            // tutorial counts as incomplete, which also selects the first sprite.
            bool hasAgreed = File.Exists(Application.persistentDataPath + "/AGS/es_agreement2.txt");
            bool isTutorialCompleted = PlayerPrefs.GetInt("CmpTut", 0) == 1;

            if (!hasAgreed)
            {
                isTutorialCompleted = false;
                uiAgreementsPanel.gameObject.SetActive(true);
            }
            else
            {
                uiAgreementsPanel.gameObject.SetActive(false);
            }

            if (isTutorialCompleted)
            {
                // toBattleSprites needs two entries: index 1 after the tutorial, index 0
                // otherwise.
                toBattleImageButton.sprite = toBattleSprites[1];
            }
            else
            {
                toBattleImageButton.sprite = toBattleSprites[0];
            }

            username.text = PlayerPrefs.GetString("plName", string.Empty);
            gameObject.SetActive(true);
            lobbyAnimator.SetBool("ShowWithScore", withScores);

            if (withScores)
            {
                #region UI SET
                UIRankingController urcl = UIRankingController.Instance;
                lastRoundScore.text = urcl.LastScore.ToString();
                // The rank is shown in bold coloured rich text, followed by "of" and the player
                // count.
                bestRankPosition.text = "<b><color=#ffa500ff>" + urcl.LastRank + "</color></b> of " + urcl.MostPlayers;
                #endregion

                Controller<ESAnalytics>.Instance.maxScore = (int)urcl.LastScore;
                Controller<ESAnalytics>.Instance.rank = urcl.LastRank;
                Controller<ESAnalytics>.Instance.maxRank = urcl.MostPlayers;
                Controller<ESAnalytics>.Instance.username = plUsername;
                // The upload runs as a coroutine on this object, so HideObject's StopAllCoroutines
                // cancels it if it has not finished.
                StartCoroutine(SendUData("esGData",
                                         Controller<ESAnalytics>.Instance.CompileReport()));
            }

            // HintUpdate only advances hintIndex; the shown texts change only when UpdateHintText
            // is called again.
            hintCount = hintTitles.Length;
            hintIndex = 0;
            UpdateHintText();

            lobbyAnimator.enabled = true;
            openTime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Hide UI Elements by triggering Animator, callback of this is called "on" Animation Event
        /// </summary>
        public void Hide()
        {
            // Only triggers the animation; deactivation happens later in HideObject.
            lobbyAnimator.SetTrigger("Reset");
            Controller<ESAnalytics>.Instance.timeSpentInLobby += Time.realtimeSinceStartup - openTime;
        }

        /// <summary>
        /// a callback method that is called when this Animator FadeOut Event placed at "on" Animation Event
        /// </summary>
        public void HideObject()
        {
            // Stops the hint loop and any pending link opening or upload.
            lobbyAnimator.enabled = false;
            gameObject.SetActive(false);
            StopAllCoroutines();
        }

        /// <summary>
        /// Agreements button click callback
        /// </summary>
        public void AgreementsAgree()
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/AGS");
            // The file is disposed at once so no handle stays open; CreateDirectory does nothing
            // if the folder already exists.
            File.Create(Application.persistentDataPath + "/AGS/es_agreement2.txt").Dispose();
            PlayClickSound();
            uiAgreementsPanel.gameObject.SetActive(false);
        }

        public void EnableAgreementButton()
        {
            // The agree button is usable only while the toggle is on.
            uiAgreementButton.interactable = uiToggleButton.isOn;
        }

        /// <summary>
        /// Quit invocation
        /// </summary>
        public void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Open external links on web browser
        /// </summary>
        /// <param name="link"></param>
        public void OpenExternalLink(string link)
        {
            PlayClickSound();
            StartCoroutine(DelayExternalLink(link));
        }

        IEnumerator DelayExternalLink(string link)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            Application.OpenURL("http://" + link);
        }

        public IEnumerator SendUData(string apiName, string data)
        {
            // Probes an external address every 0.5 s realtime until a request succeeds; the loop
            // ends only on success or when the coroutine is stopped.
            while (true)
            {
                UnityWebRequest conCheck = UnityWebRequest.Get("https://www.google.com");
                yield return conCheck.SendWebRequest();

                if (conCheck.isNetworkError || conCheck.error != null)
                {
                    conCheck.Dispose();
                    yield return new WaitForSecondsRealtime(0.5f);
                    continue;
                }
                conCheck.Dispose();
                break;
            }

            byte[] aData = Encoding.UTF8.GetBytes(data);
            // The output buffer is 64 bytes larger than the input, and only the eLen bytes
            // returned by EncryptNoChecks are Base64-encoded.
            byte[] oData = new byte[aData.Length + 64];
            KRIJ128 kr = new KRIJ128();

            int eLen = kr.EncryptNoChecks(new KRIJ128Key(new byte[16],
            new byte[16]),
            aData, 0, aData.Length, oData, 0);

            string b6Data = Convert.ToBase64String(oData, 0, eLen);
            aData = null;
            oData = null;
            kr = null;
            WWWForm form = new WWWForm();
            form.AddField("adata", b6Data);
            // Posts field "adata" to apiName + ".php" on the application node; a failure is only
            // logged and not retried.
            using (UnityWebRequest www = UnityWebRequest.Post("http://" + Controller<ApplicationController>.Instance.Node + "/" + apiName + ".php", form))
            {
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    Debug.Log(www.error);
                }
            }
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Quit();
            }
        }
        /// <summary>
        /// Clicks on Connect button calls this method
        /// </summary>
        public void InitConnect()
        {
            plUsername = username.text;
            if (string.IsNullOrEmpty(plUsername))
            {
                // An empty name gets a random suffix from 100 to 998 (the integer Range excludes
                // 999), and the saved name is cleared so the field stays empty next time.
                plUsername = "Air_Pirate_" + UnityEngine.Random.Range(100, 999);
                PlayerPrefs.SetString("plName", string.Empty);
            }
            else
            {
                PlayerPrefs.SetString("plName", plUsername);
            }

            // Until the tutorial is completed, the tutorial runs instead of a connection, and no
            // analytics recording starts.
            if (PlayerPrefs.GetInt("CmpTut", 0) != 1)
            {
                UIController.Instance.LaunchTutorial();
                return;
            }

            Controller<SoundController>.Instance.PlayGameLoading();
            UIController.Instance.Connect();
            Controller<ESAnalytics>.Instance.username = plUsername;
            Controller<ESAnalytics>.Instance.BeginRecord();
        }

        /// <summary>
        /// hint display blinker
        /// </summary>
        /// <returns></returns>
        IEnumerator HintUpdate()
        {
            while (true)
            {
                lobbyAnimator.Play("Hint", -1, 0);
                yield return new WaitForSecondsRealtime(hintTextRefreshRate);
                // The index wraps to 0 after the last hint.
                if (++hintIndex >= hintCount)
                {
                    hintIndex = 0;
                }
            }
        }
        /// <summary>
        /// Change Title and Hint texts
        /// </summary>
        public void UpdateHintText()
        {
            hintTextTitle.text = hintTitles[hintIndex];
            hintText.text = hintTexts[hintIndex];
        }

        /// <summary>
        /// Called by Lobby Animator on Show animation complete event
        /// </summary>
        public void OnShowComplete()
        {
            StartCoroutine(HintUpdate());
        }

        public void PlayClickSound() { Controller<SoundController>.Instance.PlayUIClick(); }
        public void PlayCancelSound() { Controller<SoundController>.Instance.PlayUICancel(); }

        public void OnUsernameChanged()
        {
            string lName = username.text;
            // The limit is counted in UTF-8 bytes, not characters: 13 two-byte characters make 26
            // bytes, and the whole text is replaced with "Username".
            int bLen = UTF8Encoding.UTF8.GetByteCount(lName);

            if (bLen > 24) username.text = "Username";
        }

        [SerializeField]
        Button autoPlayBtn;
        public void OnDebugAutoPlayButtonClick()
        {
            bool op = Controller<ApplicationController>.Instance.AutoJoin();
            // The button turns green when AutoJoin returns true and red otherwise.
            autoPlayBtn.GetComponent<Image>().color = op ? Color.green : Color.red;
        }
        #endregion
    }
}
