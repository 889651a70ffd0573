/*
 * Tracks which ship hitzones are near the player's ship and which one is the main target. Activate
 * stores the scanning ship and starts TargetsScanner. Every checkInterval real seconds, that
 * coroutine collects hitzone colliders within targeting distance, fills the hitzone and label
 * arrays, and starts, updates or stops engine sounds per ship level. TargetingTick does nothing
 * until Activate has run; it places labels from the last scan, then CheckMainTarget updates hit
 * chance, crosshair color and markers. Clicking a label starts a timed lock-on, and the shoot and
 * missile requests check that state before compiling network messages through the client world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DRAVOLIN.Networking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ELNOVIK.ExileSkies {

    /// <summary>
    /// Handles <see cref="ESShip"/> targeting for <see cref="ESClientWorld"/>.
    /// </summary>
    [DisallowMultipleComponent]
    [SerializeField]
    public sealed class UITargetingController : Controller<UITargetingController> {
        [SerializeField]
        Image
            mainTargetImage;
        /// <summary>
        /// Marker drawn over the player's ship while an aggressor is among the scanned targets.
        /// </summary>
        [SerializeField]
        Image
            selfTargetImage;
        [SerializeField]
        Image
            selfDummyTargetImage;
        /// <summary>
        /// Edge arrow shown instead of the crosshair while the main target is off screen.
        /// </summary>
        [SerializeField]
        Image
            ofsTargetImage;
        [SerializeField]
        Transform
            labelsTransform;
        [SerializeField]
        RectTransform
            userLabelTemplate;
        [NonSerialized]
        bool
            isActivated;
        [NonSerialized]
        ESShipClient
            ship;
        /// <summary>
        /// Buffer for the land line-of-sight raycasts; only the hit count is read, and any hit
        /// zeroes the hit chance.
        /// </summary>
        [NonSerialized]
        readonly RaycastHit[]
            rayHits = new RaycastHit[10];
        /// <summary>
        /// Six slots indexed by ship level minus one. nearbyShipLevels holds the levels whose
        /// engine loop is playing, and currentShipLevels holds the closest ship of each level found
        /// by the latest scan.
        /// </summary>
        [NonSerialized]
        ESShipClient[]
            nearbyShipLevels = new ESShipClient[6];
        [NonSerialized]
        ESShipClient[]
            currentShipLevels = new ESShipClient[6];
        /// <summary>
        /// uLabels, uLabelsGO, hitzones and cols are all sized maxNearbyTargetsCount in Awake, and
        /// share indexes: label i shows hitzones[i].
        /// </summary>
        [NonSerialized]
        Text[]
            uLabels;
        [SerializeField]
        Text
            targetTPlayerName;
        [NonSerialized]
        ESHitzone[]
            hitzones;
        [NonSerialized]
        GameObject[]
            uLabelsGO;
        /// <summary>
        /// Number of valid leading entries in hitzones; entries past it keep references from
        /// earlier scans.
        /// </summary>
        [NonSerialized]
        int
            targetsCount;
        [NonSerialized]
        Collider[]
            cols;
        [NonSerialized]
        ESHitzone
            mainTargetHitzone;
        /// <summary>
        /// Weapon chosen by the last GetHitChance call and used for its position and rotation.
        /// </summary>
        [NonSerialized]
        byte
            weaponIndex;
        /// <summary>
        /// Result of the last CheckMainTarget or SendShootRequest; it is set to zero when land
        /// blocks the line or the target is dropped.
        /// </summary>
        [NonSerialized]
        public float
            hitChance;
        [NonSerialized]
        Camera
            mainCamera;

        /// <summary>
        /// True while LockingOnSequence runs; it blocks shooting and keeps the crosshair color from
        /// being updated.
        /// </summary>
        Boolean isLockingOn;
        Coroutine lockingSeq;
        public Boolean isAnyTargetOnScreen;
        Color colorToUse = Color.white;
        /// <summary>
        /// Object ids of ships marked as aggressors; AddAggressor checks Contains first, so each id
        /// appears at most once.
        /// </summary>
        List<UInt16> currentAggressors = new List<UInt16>(25);

        /// <summary>
        /// Real seconds between scans; each scan also waits one extra frame after this delay.
        /// </summary>
        [Space(5f)]
        [Header("# Base settings")]
        [SerializeField]
        [Range(0.25f, 2f)]
        float
            checkInterval = 1f;
        [SerializeField]
        Vector3
            offsetForLabels = new Vector3(0f, 15f, 0f);
        /// <summary>
        /// Read once in Awake, so changing it later resizes neither the arrays nor the label pool.
        /// </summary>
        [SerializeField]
        [Range(1, 40)]
        int
            maxNearbyTargetsCount = 5;
        /// <summary>
        /// Thresholds tested from high down in GetColorBasedOnHitChance; the high and medium tests
        /// are inclusive and the low test is strict.
        /// </summary>
        [Space(10f)]
        [Header("# Hit Settings")]
        [SerializeField]
        [Range(0.5f, 1f)]
        float
            highHitChance = 1f;
        [Space(5f)]
        [SerializeField]
        [Range(0.25f, 0.85f)]
        float
            mediumHitChance = 0.5f;
        [Space(5f)]
        [SerializeField]
        [Range(0f, 0.5f)]
        float
            lowHitChance = 0.1f;
        [Space(10f)]
        [Header("# Color settings")]
        [SerializeField]
        Color highHitChanceColor = Color.green;
        [SerializeField]
        Color mediumHitChanceColor = Color.yellow;
        [SerializeField]
        Color lowHitChanceColor = Color.red;
        [SerializeField]
        Color noHitChanceColor = Color.grey;

        #region Properties

        /// <summary>
        /// <see cref="ESHitzone"/> of a similar <see cref="ESShip"/> that is targeted.
        /// </summary>
        public ESHitzone MainTargethitzone {
            get { return mainTargetHitzone; }
        }
        /// <summary>
        /// <see cref="ESShipClient"/> of a similar <see cref="ESShip"/> that is targeted.
        /// </summary>
        public ESShipClient MainTargetShip {
            // Uses an explicit cast, so a main target whose ship is not an ESShipClient throws
            // InvalidCastException.
            get {
                if (mainTargetHitzone == null)
                    return null;
                return (ESShipClient)mainTargetHitzone.Ship;
            }
        }

        /// <summary>
        /// False during lock-on even with a target set, so it turns true only after
        /// LockingOnSequence completes.
        /// </summary>
        public bool IsTargetAcquired {
            get {
                if (MainTargetShip != null && !isLockingOn)
                    return true;
                else
                    return false;
            }
        }

        #endregion

        #region MonoBehaviour
        /// <summary>
        /// Builds a pool of maxNearbyTargetsCount label clones under labelsTransform, each wired by
        /// PointerDown to ClickOnUsernameTag with its own index. Afterwards it destroys the
        /// template so only the clones remain.
        /// </summary>
        protected override void Awake() {
            base.Awake();

            uLabels = new Text[maxNearbyTargetsCount];
            cols = new Collider[maxNearbyTargetsCount];
            uLabelsGO = new GameObject[maxNearbyTargetsCount];
            hitzones = new ESHitzone[maxNearbyTargetsCount];
            mainCamera = Camera.main;
            for (int i = 0; i < maxNearbyTargetsCount; ++i) {
                RectTransform rt = Instantiate<RectTransform>(userLabelTemplate, labelsTransform);
                uLabelsGO[i] = rt.gameObject;
                uLabels[i] = rt.GetComponentInChildren<Text>();
                EventTrigger btn = rt.GetComponent<EventTrigger>();
                EventTrigger.Entry entry = new EventTrigger.Entry();
                entry.eventID = EventTriggerType.PointerDown;
                // Copied into a per-iteration local so each lambda captures its own index; a
                // for-loop variable is shared, so capturing i would give every handler the final
                // value.
                int idx = i;
                entry.callback.AddListener((eventData) => { ClickOnUsernameTag(idx); });
                btn.triggers.Add(entry);
            }
            Destroy(userLabelTemplate.gameObject);
        }

        #endregion

        #region Behaviour

        /// <summary>
        /// Ignores clicks on the current target. Otherwise it switches target, restarts the lock-on
        /// from zero, and sends a targeting request with the ship's object id when the client world
        /// exists.
        /// </summary>
        public void ClickOnUsernameTag(int idx) {
            if (mainTargetHitzone == hitzones[idx])
                return;
            mainTargetHitzone = hitzones[idx];
            mainTargetImage.gameObject.SetActive(true);
            targetTPlayerName.text = mainTargetHitzone.Ship.Owner.Name;
            if (lockingSeq != null)
                StopCoroutine(lockingSeq);
            lockingSeq = StartCoroutine(LockingOnSequence());
            if (Controller<UIController>.Instance.World != null) {
                Controller<UIController>.Instance.World.CompileTargetingRequest(mainTargetHitzone.Ship.ObjectId);
            }
        }

        /// <summary>
        /// Fills the crosshair from 0 to 1 over ship.LockOnTime seconds of scaled time, and
        /// progress freezes while the ship's boost is active. Example: with LockOnTime 2, the fill
        /// reaches 0.5 after one unboosted second.
        /// </summary>
        IEnumerator LockingOnSequence() {
            isLockingOn = true;
            float passedTime = 0f;
            while (passedTime < ship.LockOnTime) {
                if (!ship.IsBoostActive) {
                    mainTargetImage.fillAmount = (passedTime / ship.LockOnTime);
                    passedTime += Time.deltaTime;
                }
                yield return null;
            }
            // The loop's last fill is below 1, so the fill is set to exactly 1 here.
            mainTargetImage.fillAmount = 1f;
            isLockingOn = false;
            lockingSeq = null;
        }

        /// <summary>
        /// Activates ship targeting scanner to nearly ships.
        /// </summary>
        /// <param name="ship"><see cref="ESShipClient"/> that will do the scanning.</param>
        public void Activate(ESShipClient ship) {
            // Resets aggressors, ship-level slots and the main target so nothing carries over from
            // an earlier activation.
            currentAggressors.Clear();
            Array.Clear(nearbyShipLevels, 0, 6);
            Array.Clear(currentShipLevels, 0, 6);
            this.ship = ship;
            isActivated = true;
            mainTargetHitzone = null;
            mainTargetImage.gameObject.SetActive(false);
            targetsCount = 0;
            // Stops a running lock-on and any earlier scanner, so exactly one TargetsScanner runs
            // after Activate.
            StopAllCoroutines();
            StartCoroutine(TargetsScanner());
            labelsTransform.gameObject.SetActive(true);
        }

        /// <summary>
        /// Deactivates ship targeting scanner.
        /// </summary>
        public void Deactivate() {
            // Stops scanning and lock-on and hides the markers; after this TargetingTick returns
            // at once because isActivated is false.
            labelsTransform.gameObject.SetActive(false);
            ship = null;
            isActivated = false;
            targetsCount = 0;
            mainTargetHitzone = null;
            mainTargetImage.gameObject.SetActive(false);
            selfTargetImage.gameObject.SetActive(false);
            StopAllCoroutines();
            currentAggressors.Clear();
        }

        /// <summary>
        /// Ids are compared against ships' ObjectId values in TargetingTick and CheckMainTarget.
        /// </summary>
        public void AddAggressor(UInt16 aggObjId) {
            if (!currentAggressors.Contains(aggObjId))
                currentAggressors.Add(aggObjId);
        }
        public Boolean ContainsAggressor(UInt16 aggObjId) {
            return currentAggressors.Contains(aggObjId);
        }
        
        public void RemoveAggressor(UInt16 aggObjId) {
            if (currentAggressors.Contains(aggObjId))
                currentAggressors.Remove(aggObjId);
        }

        /// <summary>
        /// One-off scan that waits a frame, then refills hitzones from HITZONE-layer colliders
        /// within the ship's targeting distance, skipping the ship's own. Unlike TargetsScanner, it
        /// keeps destroyed ships, leaves the labels as they are and does not touch engine sounds.
        /// </summary>
        public IEnumerator ManualScan() {
            yield return null;
            Vector3 shipPos = ship.transform.position;
            // OverlapSphereNonAlloc writes at most cols.Length colliders, so a scan yields at most
            // maxNearbyTargetsCount entries, with each hitzone collider counted separately.
            int tars = Physics.OverlapSphereNonAlloc(shipPos, ship.MaxTargetingDistance, cols, 1 << (int)LAYER.HITZONE);
            targetsCount = 0;
            if (tars > 0) {
                for (int i = tars - 1; i >= 0; i--) {
                    ESShipClient tarShip = cols[i].transform.GetComponent<ESShipClient>();
                    if (tarShip == ship)
                        continue;
                    hitzones[targetsCount] = tarShip.GetHitzoneByCollider(cols[i]);
                    ++targetsCount;
                }
            }
        }

        /// <summary>
        /// Runs until stopped by StopAllCoroutines in Activate or Deactivate.
        /// </summary>
        IEnumerator TargetsScanner() {
            while (true) {
                yield return new WaitForSecondsRealtime(checkInterval);
                yield return null;
                Vector3 shipPos = ship.transform.position;
                int tars = Physics.OverlapSphereNonAlloc(shipPos, ship.MaxTargetingDistance, cols, 1 << (int)LAYER.HITZONE);
                // Hides every label before refilling; TargetingTick turns back on the ones of the
                // new set that are on screen.
                targetsCount = 0;
                for (int i = 0; i < maxNearbyTargetsCount; i++) {
                    uLabelsGO[i].SetActive(false);
                }
                Array.Clear(currentShipLevels, 0, 6);
                // Warns when the border layer lies within 200 units straight ahead of the ship.
                if (Physics.Raycast(shipPos, ship.transform.forward, 200f, 1 << (int)LAYER.LAND_BORDER)) {
                    Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_REACHED_SPACE_BORDERS, 2f);
                }
                if (tars > 0) {
                    for (int i = tars - 1; i >= 0; i--) {
                        ESShipClient tarShip = cols[i].transform.GetComponent<ESShipClient>();
                        if (tarShip == ship)
                            continue;
                        if (tarShip.IsDestroyed)
                            continue;
                        // Ship levels are expected from 1 to 6 to fit the six slots; for each
                        // level only the closest ship is kept.
                        int shipLevelIndex = tarShip.ShipLevel - 1;
                        if (currentShipLevels[shipLevelIndex] != null) {
                            // changes if the same ship level closer is in target range
                            float curDist = Vector3.Distance(ship.transform.position, currentShipLevels[shipLevelIndex].transform.position);
                            float thisDist = Vector3.Distance(ship.transform.position, tarShip.transform.position);
                            if (thisDist < curDist) {
                                currentShipLevels[shipLevelIndex] = tarShip;
                            }
                        }
                        else {
                            currentShipLevels[shipLevelIndex] = tarShip;
                        }
                        // A ship with several hitzone colliders in range fills several entries,
                        // and those labels add the hitzone name under the owner name.
                        hitzones[targetsCount] = tarShip.GetHitzoneByCollider(cols[i]);
                        if (tarShip.HasMultipleHitzones()) {
                            uLabels[targetsCount].text = tarShip.Owner.Name + "\n<i>" + tarShip.GetHitzoneByCollider(cols[i]).Name + "</i>";
                        }
                        else {
                            uLabels[targetsCount].text = tarShip.Owner.Name;
                        }
                        // The name text starts hidden; TargetingTick shows it only for aggressor
                        // ships while the label object itself stays visible.
                        uLabels[targetsCount].gameObject.SetActive(false);
                        ++targetsCount;
                    }
                }
                // Compares this scan with the playing engine loops for each level k+1. A newly
                // present level starts its loop at the closest ship, and a level that is gone
                // stops its loop. A level still present gets its position updated to this scan's
                // closest ship. Example: the first level-3 ship in range fills slot 2 and calls
                // PlayEnemyEngineLoop(3, ...).
                for (int k = 0; k < 6; ++k) {
                    if (currentShipLevels[k] != null && nearbyShipLevels[k] == null) {
                        nearbyShipLevels[k] = currentShipLevels[k];
                        Controller<SoundController>.Instance.PlayEnemyEngineLoop(k + 1, currentShipLevels[k].transform.position);
                    }
                    else if (currentShipLevels[k] == null && nearbyShipLevels[k] != null) {
                        nearbyShipLevels[k] = null;
                        Controller<SoundController>.Instance.StopEnemyEngineLoop(k + 1);
                    }
                    if (nearbyShipLevels[k] != null) {
                        Controller<SoundController>.Instance.UpdateEnemyEngineLoopDist(k + 1, currentShipLevels[k].transform.position);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the main target when its ship is destroyed or leaves targetable range, zeroing hit
        /// chance and hiding both markers.
        /// </summary>
        void CheckMainTarget() {
            if (mainTargetHitzone == null)
                return;
            Vector3 tarWorldPos = mainTargetHitzone.GetGlobalPosition();
            if (mainTargetHitzone.Ship.IsDestroyed || !ship.IsInTargetableRange(tarWorldPos)) {
                mainTargetHitzone = null;
                hitChance = 0f;
                mainTargetImage.gameObject.SetActive(false);
                ofsTargetImage.gameObject.SetActive(false);
                return;
            }
            // GetHitChance also picks the weapon index. A positive chance is then zeroed if
            // anything on the LAND layer lies between that weapon and the target.
            hitChance = ship.GetHitChance(tarWorldPos, out weaponIndex);
            if (hitChance > 0f) {
                Vector3 cannonPos = ship.GetGlobalPositionForWeapon(weaponIndex);
                Vector3 cannonToTargetDir = mainTargetHitzone.GetGlobalPosition() - cannonPos;
                float cannonToTargetDist = Vector3.Distance(cannonPos, mainTargetHitzone.GetGlobalPosition());
                int num = Physics.RaycastNonAlloc(cannonPos, cannonToTargetDir, rayHits, cannonToTargetDist, 1 << (int)LAYER.LAND);
                if (num != 0) {
                    hitChance = 0f;
                }
            }
            // Color is computed even off screen but applied only on screen and when not locking
            // on, so during lock-on the crosshair keeps its earlier color.
            colorToUse = GetColorBasedOnHitChance(hitChance);
            Vector3 screenPos = mainCamera.WorldToScreenPoint(tarWorldPos);
            // The weapon turns toward the target only when a shot could hit.
            if (hitChance > 0f)
                ship.RotateWeaponTowardsTarget(tarWorldPos, weaponIndex);
            if (IsInScreenSpace(screenPos)) {
                screenPos.z = 0f;
                mainTargetImage.gameObject.SetActive(true);
                ofsTargetImage.gameObject.SetActive(false);
                mainTargetImage.transform.position = screenPos;
                if (!isLockingOn)
                    mainTargetImage.color = colorToUse;
                // The target name turns red when the main target's ship is a listed aggressor.
                if (currentAggressors.Contains(mainTargetHitzone.Ship.ObjectId)) {
                    targetTPlayerName.color = Color.red;
                }
                else {
                    targetTPlayerName.color = Color.white;
                }
            }
            else {
                // Off screen, the position is clamped to the nearest edge and the arrow turned
                // toward it: left -90, right 90, bottom 0, top 180 degrees. The vertical checks
                // run last, so at a corner the arrow takes the vertical rotation.
                if (screenPos.x <= 0f) {
                    screenPos.x = 0f;
                    ofsTargetImage.transform.rotation = Quaternion.Euler(0, 0, -90f);
                }
                else if (screenPos.x >= Screen.width) {
                    screenPos.x = Screen.width;
                    ofsTargetImage.transform.rotation = Quaternion.Euler(0, 0, 90f);
                }

                // Negative z means the target is behind the camera; such a target is pinned to the
                // bottom edge whatever its y.
                if (screenPos.y <= 0f || screenPos.z < 0f) {
                    screenPos.y = 0f;
                    screenPos.z = 0f;
                    ofsTargetImage.transform.rotation = Quaternion.Euler(0, 0, 0f);
                }
                else if (screenPos.y >= Screen.height) {
                    screenPos.y = Screen.height;
                    ofsTargetImage.transform.rotation = Quaternion.Euler(0, 0, 180f);
                }
                ofsTargetImage.transform.position = screenPos;
                mainTargetImage.gameObject.SetActive(false);
                ofsTargetImage.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Uses the hitzones from the last scan, so labels follow targets every call, but the set
        /// itself only changes when the next scan runs.
        /// </summary>
        public void TargetingTick() {
            if (!isActivated)
                return;
            bool anyAggrOnSet = false;
            isAnyTargetOnScreen = false;
            for (int i = 0; i < targetsCount; i++) {
                Vector3 tarWorldPos = mainCamera.WorldToScreenPoint(hitzones[i].GetGlobalPosition());
                Boolean aggress = currentAggressors.Contains(hitzones[i].Ship.ObjectId);
                if (aggress) {
                    anyAggrOnSet = true;
                }
                // The main target gets the crosshair instead of a label.
                if (mainTargetHitzone != null && mainTargetHitzone == hitzones[i]) {
                    uLabelsGO[i].SetActive(false);
                    continue;
                }
                if (IsInScreenSpace(tarWorldPos)) {
                    uLabelsGO[i].SetActive(true);
                    uLabelsGO[i].transform.position = tarWorldPos + offsetForLabels;
                    isAnyTargetOnScreen = true;
                    // Only aggressor labels show the owner name.
                    if (aggress) {
                        uLabels[i].gameObject.SetActive(true);
                    }
                    else {
                        uLabels[i].gameObject.SetActive(false);
                    }
                }
                else {
                    uLabelsGO[i].SetActive(false);
                }
            }
            // The self marker appears only if an aggressor is among the scanned targets. If
            // aggressors are listed but none is in the set, the list is cleared and the marker
            // hides on a later tick.
            if (currentAggressors.Count > 0) {
                if (anyAggrOnSet) {
                    selfTargetImage.gameObject.SetActive(true);
                    selfTargetImage.transform.position = mainCamera.WorldToScreenPoint(ship.transform.position);
                }
                else {
                    currentAggressors.Clear();
                }
            }
            else {
                selfTargetImage.gameObject.SetActive(false);
            }
            CheckMainTarget();
            // BattleUI is told whether a shot is possible (positive hit chance and lock-on done)
            // and whether a main target is set.
            Controller<UIController>.Instance.BattleUI.OnTargetStateChange(hitChance > 0f && !isLockingOn, mainTargetHitzone != null);
        }

        /// <summary>
        /// Does nothing when the dummy marker or the ship is missing; otherwise it shows or hides
        /// the marker at the ship's screen position.
        /// </summary>
        public void TutorialSelfTarget(Boolean isTargeted) {
            if (selfDummyTargetImage == null || ship == null)
                return;
            selfDummyTargetImage.gameObject.SetActive(isTargeted);
            selfDummyTargetImage.transform.position = mainCamera.WorldToScreenPoint(ship.transform.position);
        }
        /// <summary>
        /// Sets the ship's first hitzone as main target directly, with no lock-on, label or
        /// targeting request.
        /// </summary>
        public void SetTutorialTarget(ESShip ship) {
            mainTargetHitzone = ship.GetHitzoneByIndex(0);
        }

        /// <summary>
        /// Example with the default thresholds 1, 0.5 and 0.1: chance 1 gives the high color, 0.5
        /// the medium and 0.3 the low. Exactly 0.1 or 0 gives the no-chance color because the low
        /// test is strict.
        /// </summary>
        Color GetColorBasedOnHitChance(float hitChance) {
            Color currentColor = Color.white;
            // Green
            if (hitChance >= highHitChance) {
                currentColor = highHitChanceColor;
            }
            // Yellow
            else if (hitChance >= mediumHitChance) {
                currentColor = mediumHitChanceColor;
            }
            // Red
            else if (hitChance > lowHitChance) {
                currentColor = lowHitChanceColor;
            }
            // No chance with weapons
            else {
                currentColor = noHitChanceColor;
            }
            return currentColor;
        }

        /// <summary>
        /// Points on the edges count as inside; z below 0 means behind the camera and counts as
        /// outside.
        /// </summary>
        Boolean IsInScreenSpace(Vector3 pos) {
            if (pos.x < 0 || pos.x > Screen.width || pos.y < 0 || pos.y > Screen.height || pos.z < 0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks reload, then target, then lock-on, each with its own message. Hit chance and the
        /// land check are redone here rather than taken from the last tick, and a message is
        /// compiled only for a positive chance.
        /// </summary>
        public void SendShootRequest() {
            if (Controller<UIController>.Instance.Ship.IsCannonReloading) {
                Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_CANNON_IS_RELOADING, 2f);
                return;
            }
            if (mainTargetHitzone == null) {
                Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_NO_VALID_TARGET, 2f);
                return;
            }
            if (isLockingOn) {
                Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_LOCKING_IN_PROGRESS, 2f);
                return;
            }
            // Counted before the range and line-of-sight checks, so clicks on an out-of-range
            // target are counted too.
            Controller<ESAnalytics>.Instance.cannonClicks++;
            Vector3 markPos = mainTargetHitzone.GetGlobalPosition();
            hitChance = ship.GetHitChance(markPos, out weaponIndex);
            Vector3 cannonPos = ship.GetGlobalPositionForWeapon(weaponIndex);
            Vector3 cannonToTargetDir = markPos - cannonPos;
            float cannonToTargetDist = Vector3.Distance(cannonPos, markPos);
            int num = Physics.RaycastNonAlloc(cannonPos, cannonToTargetDir, rayHits, cannonToTargetDist, 1 << (int)LAYER.LAND);
            if (num != 0) {
                hitChance = 0f;
            }
            if (hitChance > 0f)
                Controller<UIController>.Instance.World.CompileShootMessage(ship, weaponIndex, mainTargetHitzone, hitChance);
            else {
                Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_TARGET_OUT_OF_RANGE, 2f);
            }
        }

        /// <summary>
        /// Missiles skip the lock-on and hit-chance checks: a set main target and a loaded launcher
        /// are enough.
        /// </summary>
        public void SendMissileRequest() {
            if (Controller<UIController>.Instance.Ship.IsMissileReloading) {
                Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_MISSILE_IS_RELOADING, 2f);
                return;
            }
            if (mainTargetHitzone == null) {
                Controller<UIController>.Instance.BattleUI.ShowInGameMessage(ESGameMessages.ERROR_NO_VALID_TARGET, 2f);
                return;
            }
            Controller<UIController>.Instance.World.CompileMissileLaunchMessage(mainTargetHitzone);
        }
        #endregion
    }
}
