/*
 * Runs a scripted tutorial flight as a numbered stage machine from 0 to 15. Show spawns the
 * backdrop and player ship through the client's object manager and sets up camera and gyro, then
 * OnShowComplete starts repeating timers and enters stage 0. SwitchToStage stores the stage and
 * calls ObjectiveSet, which unlocks controls, shows hints and sets the flags Update reads; Update
 * then polls ObjectiveCheck each frame, while button handlers and timed Invokes finish the other
 * stages. ObjectiveComplete moves the stage forward at once and applies it 3 seconds later through
 * GoToNextStage. Stage 15 sends analytics, stores a completion flag and schedules Hide.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DRAVOLIN.Networking;
using DRAVOLIN.Networking.Client;
using UnityEngine;
using UnityEngine.UI;

#endregion

namespace ELNOVIK.ExileSkies
{
    [Serializable]
    public sealed class UITutorialController : MonoBehaviour
    {
       /// <summary>
       /// Indexes an_StepTime every frame, so it must stay below 16; ObjectiveComplete raises it
       /// before GoToNextStage applies it.
       /// </summary>
       [NonSerialized] private int currentTutorialStage;

        [SerializeField] private Animator uiDisplayTextAnim;
        [SerializeField] private Animator uiGoodJobTextAnim;

	    /// <summary>
	    /// Used by Show for the first spawn and by OnDeath and RespawnShip to put the ship back;
	    /// the rotation is Euler angles in degrees.
	    /// </summary>
	    [SerializeField] private Vector3 tutorialSpawnPosition = Vector3.zero;
	    [SerializeField] private Vector3 tutorialSpawnRotation = Vector3.zero;

        [Space(5f)]
        [SerializeField] private UITutorialHPController tutHPCtrl;
        [SerializeField] private UITargetingController tutorialTargeting;

        [SerializeField] private GameObject tutCompass;
        [SerializeField] private GameObject tutBoost;
        [SerializeField] private GameObject tutCannon;
        [SerializeField] private GameObject tutJar;
        [SerializeField] private GameObject tutRanking;

        [SerializeField] private Text tutSpheresConsumeLabel;
        [SerializeField] private Text objectiveText;

        [SerializeField] private GameObject debugQuitButton;

        /// <summary>
        /// Objective text per stage, editable in the inspector; SwitchToStage reads the entry at
        /// the stage index for every stage above 0, so entry 0 is never shown.
        /// </summary>
        [SerializeField] private string[] displayText = new string[12];

        [Header("### LINKS")]
        [SerializeField] private Animator anim;

        // Non Serialized
       
        private KKUClient client;
        /// <summary>
        /// Supplies StaticObjectsTransform and DynamicObjectsTransform, the parents for every
        /// object allocated here.
        /// </summary>
        private ESClientWorld world;

        /// <summary>
        /// Player ship allocated in Show; nearly every method reads its transform, so Show must run
        /// first.
        /// </summary>
        private ESShipClient tutorialShip;
        /// <summary>
        /// Created in stage 8 and set to null by OnShoot; while it is non-null, Update moves it and
        /// CheckEnemyShipDistance keeps it near the player.
        /// </summary>
        private ESShipClient enemyShip;

        /// <summary>
        /// Seconds since Show, added in Update and sent as TUTORIAL_TIME.
        /// </summary>
        private float an_TotalTime;
        /// <summary>
        /// Seconds the current stage's input condition has held; ObjectiveComplete sets it back to
        /// 0.
        /// </summary>
        private float objectiveTime;
        /// <summary>
        /// Seconds spent in each of the 16 stages, indexed by currentTutorialStage.
        /// </summary>
        private float[] an_StepTime = new float[16];

        /// <summary>
        /// Every sphere spawned by SpawnEnergySphereBulb; Update ticks the shrinking ones and the
        /// stage 7 check removes and clears them all.
        /// </summary>
        private List<EnergySphereClient> activeSpheres = new List<EnergySphereClient>(30);

        /// <summary>
        /// Spheres picked up by the overlap test in Update; stage 7 completes at 3.
        /// </summary>
        private int consumedSpheres;
        /// <summary>
        /// Counts ship losses; OnDeath increases either this or damageCount, never both, and both
        /// go into analytics.
        /// </summary>
        private int deathCount;
        private int damageCount;

        /// <summary>
        /// When false, Update returns after enemy movement, so objective polling, sphere pickup and
        /// sphere shrink ticks all pause.
        /// </summary>
        private bool objectiveCheck;

        /// <summary>
        /// Turns on the per-frame sphere pickup overlap test in Update.
        /// </summary>
        private bool consumeChecker;
        /// <summary>
        /// Set while the death popup and respawn run so that repeated ground collisions are
        /// ignored; RespawnShip clears it.
        /// </summary>
        private bool isRespawning;

        /// <summary>
        /// Set by OnBoostPress; stage 6 needs it held true for more than 2 seconds without a break.
        /// </summary>
        public bool isBoostOn;

        // Public Methods
        public void Show()
        {
            // Must run before OnShowComplete, since the later methods use the client, world and
            // ship found and allocated here.
            gameObject.SetActive(true);

            this.client = FindObjectOfType<KKUClient>();
            this.world = FindObjectOfType<ESClientWorld>();

            // Instantiate backdrop
            this.client.ObjectManager.AllocateObject(this.world.StaticObjectsTransform, 17000, Vector3.zero, Quaternion.identity);

            // Asset id 5000 is also used for the enemy ship in stage 8.
            var shipNetObject = this.client.ObjectManager.AllocateObject(this.world.DynamicObjectsTransform, 5000, this.tutorialSpawnPosition, Quaternion.Euler(tutorialSpawnRotation));
            this.tutorialShip = shipNetObject.GetComponent<ESShipClient>();
            this.tutorialShip.MarkAsPlayerShip();
            // Ground collisions go to OnDeath, which drains HP and may respawn the ship.
            this.tutorialShip.onLandCollision = OnDeath;

            // Set camera and player control rights
            Controller<EffectsController>.Instance.Initialize(this.client.ObjectManager, this.world);

            Controller<CameraController>.Instance.SetTarget(this.tutorialShip);

            Controller<GyroController>.Instance.Initialize();
            Controller<GyroController>.Instance.Enable();

            // Stops a sphere spawner left repeating by an earlier run, because OnShowComplete's
            // CancelInvoke only comes later.
            CancelInvoke("SpawnEnergySpheresInFront");

            if (this.tutorialTargeting != null)
            {
                this.tutorialTargeting.TutorialSelfTarget(false);
            }

            // Resets stage and analytics counters so a repeated Show starts from zero.
            this.currentTutorialStage = 0;
            this.consumedSpheres = 0;

            this.deathCount = 0;
            this.damageCount = 0;

            // Objective label
            this.objectiveText.text = string.Empty;
            this.an_TotalTime = 0f;

            // A fresh zeroed array, so step times from an earlier run are not carried over.
            this.an_StepTime = new float[16];

            // The quit button lets the player leave the tutorial early.
            debugQuitButton.SetActive(true);
        }

        public void Hide()
        {
            // Hide is reached from Escape in Update or from the Invoke scheduled in stage 15.
            anim.SetTrigger("Close");
            this.uiDisplayTextAnim.SetBool("Show", false);

            // Disable camera and player control rights
            Controller<CameraController>.Instance.Unset();
            Controller<GyroController>.Instance.Disable();

            // Releases the objects allocated for the tutorial before going back to the lobby.
            this.client.ObjectManager.Release();

            // Restores the camera gestures that stage 0 locked.
            Controller<CameraController>.Instance.disableDoubleTap = false;
            Controller<CameraController>.Instance.disableHorizontalSwipe = false;
            Controller<CameraController>.Instance.disableVerticalSwipe = false;

            Controller<CameraController>.Instance.ResetHorizontalSwipe();

            // Popup
            Controller<UIController>.Instance.PopupUI.Show(() =>
            {
                // Runs as the popup's show callback, so the lobby appears behind the loading
                // popup.
                Controller<UIController>.Instance.ShowLobby(false);
            });

            Controller<UIController>.Instance.PopupUI.ChangeLoadingText("Returning to the lobby");
            Controller<UIController>.Instance.PopupUI.Hide(null);

            this.uiGoodJobTextAnim.SetTrigger("Reset");
            this.uiDisplayTextAnim.SetTrigger("Reset");

            Controller<SoundController>.Instance.StopAllBGM();
            // With no argument this stops every Invoke and InvokeRepeating on this component,
            // including the distance and cleanup repeaters and any pending stage change or Hide.
            CancelInvoke();
        }

        /// <summary>
        /// Drops 6 spheres of asset 200 around a point 200 units ahead of the ship with a spread of
        /// 25; stage 7 calls it by name every 20 seconds, and ObjectiveComplete or Show cancels it.
        /// </summary>
        private void SpawnEnergySpheresInFront()
        {
            SpawnEnergySphereBulb(6, 200, this.tutorialShip.transform.position + (this.tutorialShip.transform.forward*200), 25f);
        }

		/// <summary>
		/// Expected to follow Show; it hides every hint widget, clears all timers and starts stage
		/// 0.
		/// </summary>
		public void OnShowComplete()
        {
			this.tutCompass.SetActive(false);
			this.tutBoost.SetActive(false);
			this.tutJar.SetActive(false);
			this.tutCannon.SetActive(false);
            this.tutRanking.SetActive(false);

			this.tutSpheresConsumeLabel.gameObject.SetActive(false);

			this.tutorialTargeting.Deactivate();

			CancelInvoke();
			// Checks the enemy's distance 2 seconds after start and then every 5 seconds for the
			// rest of the tutorial.
			InvokeRepeating("CheckEnemyShipDistance", 2f, 5f);
            // Calls the object manager's CleanUp once a second.
            InvokeRepeating("CleanUp", 1, 1);

			// Reset horizontal swipe, so that they press swipe to right,
			// 'cause showcasing gyro control controls the entire horizontal control selection.
			Controller<CameraController>.Instance.ResetHorizontalSwipe();

			Controller<SoundController>.Instance.PlayShipFlyLoop(0);

			// Stage 0 has no text, so SwitchToStage skips the display label here.
			SwitchToStage(0);
        }

        /// <summary>
        /// Deactivating the GameObject also stops Update and any coroutines on this component.
        /// </summary>
        public void OnHideComplete()
        {
			gameObject.SetActive(false);
        }


        /// <summary>
        /// Public entry point that GoToNextStage also uses, after ObjectiveComplete has already
        /// raised the stage.
        /// </summary>
        public void SwitchToStage(int stage)
        {
            this.currentTutorialStage = stage;

            // Stage 0 never shows objective text.
            if (stage > 0)
            {
                this.uiDisplayTextAnim.SetBool("Show", true);
                this.objectiveText.text = this.displayText[stage];
            }

            ObjectiveSet();
        }

        /// <summary>
        /// Builds a flat JSON object by string concatenation, with every value written as a quoted
        /// string, and sends it from stage 15.
        /// </summary>
        private void CompileAnalyticsData()
        {
            var sb = new StringBuilder();

            sb.Append("{");
            // Unix time in whole seconds: seconds elapsed since the 1970 epoch in UTC, cast to
            // int.
            sb.Append("\"UTS\":\"" + (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + "\",");
            sb.Append("\"R\":\"" + UnityEngine.Random.Range(-99999, 99999) + "\",");
            sb.Append("\"APP_VER\":\"" + Controller<VersionController>.Instance.Version + "\",");

            sb.Append("\"DEVICE_MODEL\":\"" + SystemInfo.deviceModel + "\",");
            sb.Append("\"OS\":\"" + SystemInfo.operatingSystem + "\",");
            sb.Append("\"UID\":\"" + SystemInfo.deviceUniqueIdentifier + "\",");

            sb.Append("\"DEATHS\":\"" + this.deathCount + "\",");
            sb.Append("\"DAMAGE_HITS\":\"" + this.damageCount + "\",");

            sb.Append("\"TUTORIAL_TIME\":\"" + this.an_TotalTime + "\",");
            // Writes all 16 stage times as STEP_TIME_0 to STEP_TIME_15, each followed by a comma
            // because more keys come after.
            for (int i = 0; i < 16; i++)
            {
                sb.Append("\"STEP_TIME_" + i + "\":\"" + this.an_StepTime[i] + "\",");
            }

            sb.Append("\"GAME_SET_BGM\":\"" + ApplicationController.BGMVolume + "\",");
            sb.Append("\"GAME_SET_SFX\":\"" + ApplicationController.SFXVolume + "\",");
            // Writes 1 only when YInvert equals 1, otherwise 0.
            sb.Append("\"GAME_SET_INV\":\"" + (ApplicationController.YInvert == 1 ? 1 : 0) + "\",");
            // The last entry has no trailing comma, which keeps the object valid JSON.
            sb.Append("\"GAME_SET_VIB\":\"" + (ApplicationController.Vibration ? 1 : 0) + "\"");

            sb.Append("}");

            // The upload coroutine runs on this component, so deactivating the GameObject before
            // it finishes stops it.
            StartCoroutine(Controller<UIController>.Instance.LobbyUI.SendUData("esTData", sb.ToString()));
        }

        /// <summary>
        /// Called once a second by the InvokeRepeating set up in OnShowComplete.
        /// </summary>
        private void CleanUp()
        {
            if (this.client.ObjectManager != null)
            {
                this.client.ObjectManager.CleanUp();
            }
        }

        private void Update()
        {
            // Escape, which Unity also reports for the Android back button, leaves the tutorial at
            // any stage.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Hide();
            }

            this.an_TotalTime += Time.deltaTime;
            // Time is charged to the stage already raised by ObjectiveComplete, so the 3-second
            // gap before GoToNextStage counts toward the next stage.
            this.an_StepTime[this.currentTutorialStage] += Time.deltaTime;

            // Enemy movement ASAP
            if (this.enemyShip != null)
            {
                var pos = this.tutorialShip.transform.localPosition + (this.tutorialShip.transform.right * 40);
                pos.y = this.tutorialShip.transform.localPosition.y;

                // Drives the enemy's client-side movement every frame while it exists.
                this.enemyShip.ClientMovement();
            }

            // Polling, sphere pickup and shrink ticks below run only while a stage has
            // objectiveCheck set.
            if (!objectiveCheck)
            {
                return;
            }

            ObjectiveCheck();

            if (consumeChecker)
            {
                // Finds energy spheres within radius 10 of a point 3 units ahead of the ship; the
                // layer mask 1 << layer keeps only that layer.
                var hitColliders = Physics.OverlapSphere(this.tutorialShip.transform.position + this.tutorialShip.transform.forward * 3, 10f, 1 << (int)LAYER.ENERGY_SPHERE);

                var len = hitColliders.Length;
                for (int i = 0; i < len; i++)
                {
                    var sphere = hitColliders[i].GetComponent<EnergySphereClient>();
                    // Removing the collider first keeps the sphere out of the next frame's
                    // overlap, so it is counted once.
                    Destroy(sphere.GetComponent<SphereCollider>());
                    sphere.Consume(this.tutorialShip);

                    Controller<SoundController>.Instance.PlayEnergySpherePickUp(sphere.Type);

                    // Counts pickups at every stage where consumeChecker is on, so picking up 4
                    // spheres at once gives the label "4/3 spheres absorbed".
                    this.consumedSpheres++;
                    this.tutSpheresConsumeLabel.text = this.consumedSpheres + "/3 spheres absorbed";
                }
            }

            // Only spheres that are shrinking get a visual tick.
            var count = activeSpheres.Count;

            for (int j = 0; j < count; j++)
            {
                if (this.activeSpheres[j].IsShrinking)
                {
                    this.activeSpheres[j].VisualTick();
                }
            }
        }

        // Ticks every 5s
        private void CheckEnemyShipDistance()
        {
            // A far enemy is moved to 25 units on the player's right at the same height and
            // rotation; past stage 9 it is also made the tutorial target again.
            if (this.enemyShip != null)
            {
                var distance = Vector3.Distance(this.tutorialShip.transform.position, this.enemyShip.transform.position);
                if (distance > 150)
                {
                    var pos = this.tutorialShip.transform.localPosition + (this.tutorialShip.transform.right * 25);
                    pos.y = this.tutorialShip.transform.localPosition.y;

                    this.enemyShip.transform.position = pos;
                    this.enemyShip.transform.rotation = this.tutorialShip.transform.rotation;

                    if (this.currentTutorialStage > 9)
                    {
                        this.tutorialTargeting.SetTutorialTarget(this.enemyShip);
                    }
                }
            }
        }

        /// <summary>
        /// Runs from the death popup's hide callback, after the popup's show callback has already
        /// moved the ship to the spawn position.
        /// </summary>
        private void RespawnShip()
        {
            this.tutHPCtrl.Init();
            this.tutorialShip.transform.rotation = Quaternion.Euler(this.tutorialSpawnRotation);
            // In the targeting stages 8 to 10, self-targeting is turned back on and a surviving
            // enemy is placed beside the player again.
            if (this.currentTutorialStage == 8 || this.currentTutorialStage == 9 || this.currentTutorialStage == 10)
            {
                if (this.enemyShip != null)
                {
                    this.tutorialTargeting.TutorialSelfTarget(true);

                    var pos = this.tutorialShip.transform.localPosition + (this.tutorialShip.transform.right * 25);
                    pos.y = this.tutorialShip.transform.localPosition.y;

                    this.enemyShip.transform.position = pos;
                    this.enemyShip.transform.rotation = this.tutorialShip.transform.rotation;
                }
            }

            // Lets OnDeath react to ground collisions again.
            this.isRespawning = false;
        }


        // Damage management
        private void OnDeath()
        {
            // Collisions during the death popup and respawn do nothing.
            if (this.isRespawning)
            {
                return;
            }

            // TakeDamage returns true only once the bar would reach zero; each call takes 0.005
            // off a full bar of 1, so about 200 collision calls destroy the ship.
            if (this.tutHPCtrl.TakeDamage())
            {
                this.isRespawning = true;

                this.deathCount++;
                this.tutorialTargeting.TutorialSelfTarget(false);

                // The popup's show callback moves the ship back to spawn; the hide callback then
                // resets HP and runs RespawnShip.
                Controller<UIController>.Instance.PopupUI.Show(()=>{
                    this.tutorialShip.transform.localPosition = this.tutorialSpawnPosition;
                    this.tutorialShip.transform.rotation = Quaternion.Euler(this.tutorialSpawnRotation);
                });

                Controller<UIController>.Instance.PopupUI.ChangeLoadingText("Ship destroyed by collision with the ground!");
                Controller<UIController>.Instance.PopupUI.Hide(() => {
                    RespawnShip();
                });

            }
            else
            {
                // A collision that does not destroy the ship is counted as a damage hit.
                this.damageCount++;
            }

        }

        /// <summary>
        /// Sets up the current stage by unlocking controls, showing hints and setting the
        /// objectiveCheck and consumeChecker flags; how a stage is finished depends on the case.
        /// </summary>
        private void ObjectiveSet()
        {
            switch (this.currentTutorialStage)
            {
                // Intro: HP is refilled, all gyro directions and camera gestures are locked, and
                // the stage finishes on a 4-second timer.
                case 0:
                    this.tutHPCtrl.Init();

                    Invoke("ObjectiveComplete", 4);

                    this.objectiveCheck = false;
                    Controller<GyroController>.Instance.disableDown = true;
                    Controller<GyroController>.Instance.disableUp = true;
                    Controller<GyroController>.Instance.disableLeft = true;
                    Controller<GyroController>.Instance.disableRight = true;

                    Controller<CameraController>.Instance.disableVerticalSwipe = true;
                    Controller<CameraController>.Instance.disableHorizontalSwipe = true;
                    Controller<CameraController>.Instance.disableDoubleTap = true;
                    break;

                // Finished only by OnCompassPress; objectiveCheck stays false, so Update does not
                // poll.
                case 1:
                    this.tutCompass.SetActive(true);

				    StartCoroutine(FlashCanvas(this.tutCompass.GetComponent<CanvasGroup>()));
                    this.objectiveCheck = false;
                    break;

                // Stages 2 to 5 each unlock one gyro direction, and ObjectiveCheck finishes them
                // once the matching axis has passed 0.3 for more than 1.5 seconds in total.
                case 2:
                    Controller<GyroController>.Instance.disableRight = false;
                    this.objectiveCheck = true;
                    break;

                case 3:
                    Controller<GyroController>.Instance.disableLeft = false;
                    this.objectiveCheck = true;
                    break;

                case 4:
                    Controller<GyroController>.Instance.disableDown = false;
                    this.objectiveCheck = true;
                    break;

                case 5:
                    Controller<GyroController>.Instance.disableUp = false;
                    this.objectiveCheck = true;
                    break;

                case 6:
                    this.tutBoost.SetActive(true);

				    StartCoroutine(FlashCanvas(this.tutBoost.GetComponent<CanvasGroup>()));
                    this.objectiveCheck = true;
                    break;

                // The label is filled before consumedSpheres is reset, then five clusters of 6
                // spheres (30, the list's starting capacity) are spawned 160 to 320 units ahead,
                // two of them 50 units up.
                case 7:
                    this.tutSpheresConsumeLabel.gameObject.SetActive(true);
                    this.tutSpheresConsumeLabel.text = this.consumedSpheres + "/3 spheres absorbed";

                    this.consumedSpheres = 0;

                    this.consumeChecker = true;
                    this.objectiveCheck = true;

                    var tutorialShipPosition = this.tutorialShip.transform.localPosition;

                    SpawnEnergySphereBulb(6, 200, tutorialShipPosition + (this.tutorialShip.transform.forward*160), 25f);
                    SpawnEnergySphereBulb(6, 200, tutorialShipPosition + (this.tutorialShip.transform.forward*250), 25f);
                    SpawnEnergySphereBulb(6, 200, tutorialShipPosition + (this.tutorialShip.transform.forward*320), 80f);

                    SpawnEnergySphereBulb(6, 200, tutorialShipPosition + (this.tutorialShip.transform.forward*250) + (Vector3.up*50), 25f);
                    SpawnEnergySphereBulb(6, 200, tutorialShipPosition + (this.tutorialShip.transform.forward*320) + (Vector3.up*50), 80f);

                    // More spheres appear ahead 5 seconds later and every 20 seconds after that,
                    // until ObjectiveComplete cancels the spawner.
                    InvokeRepeating("SpawnEnergySpheresInFront", 5f, 20f);
                    break;

                // Adds the enemy ship 25 units to the player's right at the same height, with
                // horizontal swipe now unlocked.
                case 8:
                    Controller<CameraController>.Instance.disableHorizontalSwipe = false;

                    var pos = this.tutorialShip.transform.localPosition + (this.tutorialShip.transform.right * 25);
                    pos.y = this.tutorialShip.transform.localPosition.y;

                    // Enemy ship
                    var enemyShipNetObject = this.client.ObjectManager.AllocateObject(this.world.DynamicObjectsTransform, 5000, pos, this.tutorialShip.transform.rotation);
                    // Id 1000 is the same value passed to AddAggressor below, which ties the
                    // targeting to this ship.
                    enemyShipNetObject.AssignId(1000);

                    var enemyOwner = new KKOwner(null, -1, "ENEMY SHIP");

                    this.enemyShip = enemyShipNetObject.GetComponent<ESShipClient>();
                    this.enemyShip.isUpdateLock = true;
                    this.enemyShip.RemoteHpUpdateMessage(3);

                    this.enemyShip.AssignOwner(enemyOwner);

                    this.consumeChecker = false;
                    this.objectiveCheck = true;

                    this.tutorialTargeting.Activate(this.tutorialShip);
                    this.tutorialTargeting.AddAggressor(1000);

                    break;

                // Unlocks vertical swipe; ObjectiveCheck finishes the stage when a target is
                // acquired.
                case 9:
                    Controller<CameraController>.Instance.disableVerticalSwipe = false;
                    this.consumeChecker = false;
                    this.objectiveCheck = true;
                    break;

                // Finished by OnShoot.
                case 10:
                    this.objectiveCheck = true;

                    this.tutCannon.SetActive(true);
				    StartCoroutine(FlashCanvas(this.tutCannon.GetComponent<CanvasGroup>()));
                    break;

                case 11:
                    Controller<CameraController>.Instance.disableDoubleTap = false;
                    // The callback shows praise and completes the stage when the player swipes to
                    // the screen center.
                    Controller<CameraController>.Instance.onScreenSwipeCenter = () =>
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    };

                    this.consumeChecker = true;
                    this.objectiveCheck = true;
                    break;

                // Stages 12 to 14 each show a hint and move on by themselves after 10 seconds.
                case 12:
                    Invoke("ObjectiveComplete", 10);
                    this.tutJar.SetActive(true);

				    StartCoroutine(FlashCanvas(this.tutJar.GetComponent<CanvasGroup>()));

                    this.consumeChecker = true;
                    this.objectiveCheck = true;
                    break;

                case 13:
                    Invoke("ObjectiveComplete", 10);

                    this.consumeChecker = true;
                    this.objectiveCheck = true;
                    break;

                case 14:
                    Invoke("ObjectiveComplete", 10);

                    this.tutRanking.SetActive(true);

				    StartCoroutine(FlashCanvas(this.tutRanking.GetComponent<CanvasGroup>()));

                    this.consumeChecker = true;
                    this.objectiveCheck = true;
                    break;

                // Final stage: Hide follows 7 seconds later, and the last step time is fixed at 13
                // rather than measured.
                case 15:
                    Invoke("Hide", 7);

                    this.consumeChecker = true;
                    this.objectiveCheck = true;

                    this.an_StepTime[15] = 13;

                    // Compile analytics, if complete, mark tutorial finished
                    CompileAnalyticsData();

                    // Stores the completion flag under the key "CmpTut" once the analytics upload
                    // has been started.
                    PlayerPrefs.SetInt("CmpTut", 1);
                    break;
            }
        }

        /// <summary>
        /// Called from Update each frame while objectiveCheck is set; stages without a case here
        /// are finished by buttons, callbacks or timers.
        /// </summary>
        private void ObjectiveCheck()
        {
            switch (this.currentTutorialStage)
            {
                // Hold time is added only while the input is past the threshold and is not reset
                // when the input drops back, so separate presses add up; at 60 fps, 91 frames past
                // the threshold pass 1.5 seconds.
                case 2:
                    if (Controller<GyroController>.Instance.Y > 0.3f)
                    {
                        this.objectiveTime += Time.deltaTime;
                    }

                    if (this.objectiveTime > 1.5f)
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    break;

                case 3:
                    if (Controller<GyroController>.Instance.Y < -0.3f)
                    {
                        this.objectiveTime += Time.deltaTime;
                    }

                    if (this.objectiveTime > 1.5f)
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    break;

                case 4:
                    if (Controller<GyroController>.Instance.X > 0.3f)
                    {
                        this.objectiveTime += Time.deltaTime;
                    }

                    if (this.objectiveTime > 1.5f)
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    break;

                case 5:
                    if (Controller<GyroController>.Instance.X < -0.3f)
                    {
                        this.objectiveTime += Time.deltaTime;
                    }

                    if (this.objectiveTime > 1.5f)
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    break;

                // Unlike stages 2 to 5, releasing boost clears the time, so more than 2 seconds of
                // boost without a break are needed.
                case 6:
                    if (this.isBoostOn)
                    {
                        this.objectiveTime += Time.deltaTime;
                    }
                    else
                    {
                        this.objectiveTime = 0f;
                    }

                    if (this.objectiveTime > 2f)
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    break;

                // At 3 pickups every spawned sphere is removed, the list is emptied and the object
                // manager cleans up before the stage advances.
                case 7:
                    if (this.consumedSpheres >= 3)
                    {
                        this.tutSpheresConsumeLabel.gameObject.SetActive(false);
                        
                        var count = this.activeSpheres.Count;

                        for (int i = 0; i < count; i++)
                        {
                            this.activeSpheres[i].Remove(true);
                        }

                        this.activeSpheres.Clear();
                        this.client.ObjectManager.CleanUp();
                        this.uiGoodJobTextAnim.SetTrigger("Show");

                        ObjectiveComplete();
                    }
                    break;

                // Until some target is on screen, self-targeting is requested again every frame.
                case 8:
                   if (this.tutorialTargeting.isAnyTargetOnScreen)
                   {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    else
                    {
                        this.tutorialTargeting.TutorialSelfTarget(true);
                    }
                    break;

                case 9:
                    if (this.tutorialTargeting.IsTargetAcquired)
                    {
                        this.uiGoodJobTextAnim.SetTrigger("Show");
                        ObjectiveComplete();
                    }
                    break;
            }
        }

        /// <summary>
        /// Shared path for finishing any stage; it must run exactly once per stage because it
        /// advances the counter.
        /// </summary>
        private void ObjectiveComplete()
        {
            this.uiDisplayTextAnim.SetBool("Show", false);

            this.objectiveTime = 0f;
            // Stops polling during the 3-second gap so the same objective cannot complete again.
            this.objectiveCheck = false;
            // The stage number is raised here, so stage checks in OnCompassPress and OnShoot fail
            // right away and cannot fire twice.
            this.currentTutorialStage++;
            CancelInvoke("SpawnEnergySpheresInFront");

            // The new stage's setup waits 3 seconds, which gives the praise animation time to
            // play.
            Invoke("GoToNextStage", 3f); // Clear text
        }

        /// <summary>
        /// Called by name through Invoke from ObjectiveComplete.
        /// </summary>
        public void GoToNextStage()
        {
            SwitchToStage(this.currentTutorialStage);
        }

        /// <summary>
        /// The vertical gyro value is always recentered; only stage 1 treats the press as its
        /// objective.
        /// </summary>
        public void OnCompassPress()
        {
            Controller<GyroController>.Instance.CenterVerticalValue();

            if (this.currentTutorialStage == 1)
            {
                this.uiGoodJobTextAnim.SetTrigger("Show");
                ObjectiveComplete();
            }
        }

        /// <summary>
        /// The boost state and effects are copied to the enemy ship as well while it exists.
        /// </summary>
        public void OnBoostPress(bool isOn)
        {
            this.isBoostOn = isOn;
            this.tutorialShip.RemoteBoostStatusMessage(isOn);
            this.tutorialShip.ShowBoostingEffects(isOn);
            if (enemyShip != null)
            {
                this.enemyShip.RemoteBoostStatusMessage(isOn);
                this.enemyShip.ShowBoostingEffects(isOn);
            }
        }

        /// <summary>
        /// Only stage 10 reacts; ObjectiveComplete runs first, so further presses fall through.
        /// </summary>
        public void OnShoot()
        {
            if (this.currentTutorialStage == 10)
            {
                this.uiGoodJobTextAnim.SetTrigger("Show");
                ObjectiveComplete();
            
                // Simulate shoot to nearby target AI

                Controller<SoundController>.Instance.PlayPlayerShipShoot(1);
                Controller<SoundController>.Instance.PlayEnemyShipExplosion(1, enemyShip.transform.position);

                this.tutorialShip.ShowCannonShoot(this.enemyShip, 0, 0, true, true, false);
                this.enemyShip.ShowVisualExplosion();
                // The destroyed enemy drops 3 spheres of asset 210 at its position.
                this.SpawnEnergySphereBulb(3, 210, enemyShip.transform.localPosition, 25f);

                // Clearing the reference stops enemy movement in Update and the distance checks.
                this.enemyShip = null;

                this.tutorialTargeting.TutorialSelfTarget(false);
            }
        }


        /// <summary>
        /// Allocates count spheres under the dynamic parent and adds a collider to each so the
        /// overlap test in Update can find them.
        /// </summary>
        private void SpawnEnergySphereBulb(int count, ushort assetId, Vector3 position, float spread=10f)
        {
            for (int i=0; i<count; i++)
            {
                // Each axis is offset at random within plus or minus spread, so a spread of 25
                // scatters spheres through a 50-unit cube around the position.
                Vector3 _position = new Vector3(position.x + UnityEngine.Random.Range(-spread, spread), position.y + UnityEngine.Random.Range(-spread, spread), position.z + UnityEngine.Random.Range(-spread, spread));

                var sphere = this.client.ObjectManager.AllocateObject(this.world.DynamicObjectsTransform, assetId, _position, Quaternion.identity);
                // Also registered in activeSpheres for the shrink ticks and the stage 7 cleanup.
                sphere.gameObject.AddComponent<SphereCollider>();
                this.activeSpheres.Add(sphere.GetComponent<EnergySphereClient>());
                sphere.GetComponent<EnergySphereClient>().Activate(null);
            }
        }


		/// <summary>
		/// Flashes a hint: it is hidden for 4 seconds, then blinks for 2 seconds before staying
		/// fully visible.
		/// </summary>
		private IEnumerator FlashCanvas(CanvasGroup cGroup)
		{
			cGroup.alpha = 0;

			float aTime = 0;
			float cAlpha = 0;

			// The real-time wait ignores Time.timeScale, but the blink loop below uses scaled
			// deltaTime.
			yield return new WaitForSecondsRealtime(4);

			while (aTime < 2f)
            {
                aTime += Time.deltaTime;
                // Alpha goes up 0.066 per frame and wraps past 1, for example 15 frames reach 0.99
                // and the 16th gives 0.056, so the blink speed depends on frame rate.
                cAlpha += 0.066f;

                if (cAlpha > 1f)
                {
                    cAlpha -= 1f;
                }

                cGroup.alpha = cAlpha;
                yield return null;
            }

			// The loop may end on any alpha value, so full opacity is set afterwards.
			cGroup.alpha = 1;
		}
    }
}
