/*
 * Client side of one networked match session. It answers the server's handshake messages, builds
 * the world from the first server snapshot, and then applies the batched events of each later
 * server message to objects, owners, UI and sound. Once the snapshot has set up the player's ship
 * and owner, the world starts broadcasting: every incoming message is followed by a tick and one
 * outgoing events packet. That packet carries the ship's own state plus anything the public
 * Compile methods queued since the last send. The isStopping, isBroadcasting and timeoutSeconds
 * flags are shared between the message handler, the timeout coroutine and the shutdown path.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ELNOVIK.ExileSkies.Scripting.Common;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking;
using DRAVOLIN.Networking.Client;

using UnityEngine;

namespace ELNOVIK.ExileSkies {
    public sealed class ESClientWorld : KKClientWorld {
        /// <summary>
        /// UI singleton cached at Init; CompileClientData(worker) reads the lobby username from it,
        /// so Init must run before the handshake reply.
        /// </summary>
        [NonSerialized] UIController ui = null;
        /// <summary>
        /// Taken from the same GameObject in Init; ParseServerData and the sphere events register
        /// new spheres with it.
        /// </summary>
        [NonSerialized] EnergySphereClientManager energySphereManager = null;
        /// <summary>
        /// The local player's ship, set from the snapshot and swapped on level-up; isMyShip
        /// compares object ids against it, so it stays null until the snapshot arrives.
        /// </summary>
        [NonSerialized] ESShipClient ship = null;
        /// <summary>
        /// The local player's owner record, looked up by the session id; GetExpProgress reads its
        /// level and experience.
        /// </summary>
        [NonSerialized] KKOwner player = null;
        /// <summary>
        /// Experience threshold per level index, received in the snapshot; entry [level] is the
        /// start of that level and entry [level+1] is the start of the next.
        /// </summary>
        [NonSerialized] ushort[] expRequirementsforLevel = null;
        /// <summary>
        /// While true, each received message also ticks objects and sends a client events packet;
        /// it is set once the snapshot is fully applied and cleared when the own ship explodes or
        /// the world stops.
        /// </summary>
        [NonSerialized] bool isBroadcasting = false;
        /// <summary>
        /// When set, incoming messages are dropped and a repeated Stop only logs a warning.
        /// </summary>
        [NonSerialized] bool isStopping = false;
        /// <summary>
        /// Seconds since the last received message; RemoteMessageProcessor zeroes it and
        /// TimeoutDaemon counts it up.
        /// </summary>
        [NonSerialized] int timeoutSeconds = 0;
        readonly System.Diagnostics.Stopwatch bstopWatch = new System.Diagnostics.Stopwatch();
      
        public ESClientWorld() {
            
        }

        /// <summary>
        /// Clears the stop flag before base initialisation, so a world that was stopped or marked
        /// for exit accepts messages again in a new session.
        /// </summary>
        public override void Init(KKUClient client, int sessionId) {
            isStopping = false;
            base.Init(client, sessionId);

            ui = Controller<UIController>.Instance;
            energySphereManager = GetComponent<EnergySphereClientManager>();
        }

        /// <summary>
        /// Logs and leaves the game instance through the UI controller, without the reason
        /// bookkeeping that OnDisconnect does.
        /// </summary>
        public override void CriticalStop(){
            Debug.Log("TERMINATING");
            Controller<UIController>.Instance.DisconnectFromGameInstance();
        }

        /// <summary>
        /// Runs at most once per session: the first call sets isStopping, so later calls return
        /// after a warning. Exceptions from coroutine stopping or object release are logged rather
        /// than thrown, so the static-object container below is still rebuilt.
        /// </summary>
        public override void Stop() {
            if (isStopping) {
                Reporter.Warning("World already stopping");
                return;
            }
            isStopping = true;
            try {
                isBroadcasting = false;
                // Also ends TimeoutDaemon, so a stopped world does not disconnect itself later
                // with a timeout reason.
                StopAllCoroutines();
                objectManager.Release();
            }
            catch (Exception e) {
                Reporter.Warning("Failed to stop world -> "+e);
            }

            // Destroys the whole static-object hierarchy and puts an empty container in its place
            // at the local origin, so the next snapshot has a parent to unpack static objects
            // into.
            Destroy(staticObjectsTransform.gameObject);
            GameObject n            = new GameObject("~ Static Objects");
            n.transform.SetParent(transform);
            n.transform.localPosition = Vector3.zero;
            staticObjectsTransform  = n.transform;
        }

        /// <summary>
        /// A reason set earlier (death, timeout) is kept; only an UNKNOWN reason is replaced by
        /// DISCONNECT, so the UI reports the first cause.
        /// </summary>
        public override void OnDisconnect(){
            if (Controller<UIController>.Instance.leftReason == EXILE_SKIES_DEATH_REASON.UNKNOWN) { 
                Controller<UIController>.Instance.leftReason = EXILE_SKIES_DEATH_REASON.DISCONNECT;
            }
            Controller<UIController>.Instance.DisconnectFromGameInstance();
        }

        /// <summary>
        /// Handshake reply to ACK_RESULT, written over the start of the received worker: message
        /// type CLIENT_INFO, lobby username, then one random byte.
        /// </summary>
        protected override void CompileClientData(MemoryWorker worker){ //mark esclient as ready
            worker.SetSeek(0);
            worker.Write((byte)EXILE_SKIES_MESSAGE.CLIENT_INFO);
            worker.Write(ui.LobbyUI.plUsername);
            worker.Write((byte)rand.Next(0,255)); //custom id
            client.Send(worker);
        }

        /// <summary>
        /// Applies the first full snapshot, read in this order: own ship object id (ushort), all
        /// owners, all objects, a level count (byte), then that many ushort experience thresholds.
        /// The steps after the thresholds depend on each other: the ship and player must resolve
        /// before broadcasting starts. An error on either lookup returns early, which leaves
        /// isBroadcasting false and never starts the timeout coroutine.
        /// </summary>
        protected override void ParseServerData(MemoryWorker worker){ //client server data
            Controller<EffectsController>.Instance.Initialize(objectManager, this);

            ushort ownShipObjectId = worker.ReadUInt16();

            ownerManager.UnpackAll(worker);
            objectManager.UnpackAllObjects(worker, dynamicObjectsTransform, staticObjectsTransform);
            // Energy spheres that came with the snapshot are registered with the sphere manager
            // and activated here; other object types pass through the callback untouched.
            objectManager.ApplySortingForActiveObjects(delegate(KKNetObject obj) {
                if (obj as EnergySphereClient != null) {
                    EnergySphereClient es = (EnergySphereClient)obj;
                    energySphereManager.RegisterNewSphere(es);
                    es.Activate(energySphereManager);
                }
            });

            byte     levelCount = worker.ReadByte();
            expRequirementsforLevel = new ushort[levelCount];
            for (int i = 0; i < levelCount; i++) expRequirementsforLevel[i] = worker.ReadUInt16();

            KKNetObject target = objectManager.GetObjectById(ownShipObjectId);
            if (target == null) {
                Reporter.Error("[ESClientWorld] ParseServerData() - failed to find self ship object!");
                return;
            }
            ship = (ESShipClient)target;
            ship.MarkAsPlayerShip();
           
            player = ownerManager.GetOwnerById(clientSessionId);
            if (player == null) {
                Reporter.Error("[ESClientWorld] ParseServerData() - failed to find self player!");
                return;
            }

            // From here on each incoming message triggers a tick and an outgoing events packet in
            // RemoteMessageProcessor.
            isBroadcasting = true;

            Controller<CameraController>.Instance.SetTarget(ship);
            Controller<GyroController>.Instance.Enable();
            Controller<UIController>.Instance.SetReferences(this, ship);

            // The battle UI, target control and background music start only after the popup has
            // finished hiding, in its completion callback.
            Controller<UIController>.Instance.PopupUI.Hide(delegate {
                Controller<UIController>.Instance.ShowBattle();
                Controller<UIController>.Instance.TargetCtrl.Activate(ship);
                Controller<SoundController>.Instance.PlayPlayerDamageBGM(1, 1f);
            });

            client.ClearDelegates();


            Controller<ESAnalytics>.Instance.sessionId = clientSessionId;
            Controller<ESAnalytics>.Instance.gameSessionCount++;

            // Started only after a successful snapshot, so the handshake phase has no timeout from
            // this class.
            StartCoroutine(TimeoutDaemon());
        }

        /// <summary>
        /// Each real-time second increments the counter; RemoteMessageProcessor zeroes it on every
        /// message. If three seconds pass with no message (counter reaches 3), the leave reason
        /// becomes TIMEOUT and the game instance is left. Real-time waits keep the count
        /// independent of Time.timeScale.
        /// </summary>
        private IEnumerator TimeoutDaemon() {
            timeoutSeconds = 0;
            while (true) {
                yield return new WaitForSecondsRealtime(1);
                if ((++timeoutSeconds) >= 3) {
                    Controller<UIController>.Instance.leftReason = EXILE_SKIES_DEATH_REASON.TIMEOUT;
                    Controller<UIController>.Instance.DisconnectFromGameInstance();
                    break;
                }
            }
        }

        /// <summary>
        /// Entry point for every server message: dispatches it, then ticks and replies while
        /// broadcasting. The reply rate therefore follows the server's message rate rather than the
        /// frame rate.
        /// </summary>
        public override void RemoteMessageProcessor(MemoryWorker worker){
            if (isStopping) {
                return;
            }
            // Message size is taken from the worker's end position before the seek is rewound, for
            // the unknown-type log line.
            int messageSize = worker.SeekEnd;
            timeoutSeconds = 0;
            worker.SetSeek(0);

            byte messageType = worker.ReadByte();
            // The first byte selects the message type; bytes that are not a defined
            // EXILE_SKIES_MESSAGE value are logged and the payload is ignored.
            if (Enum.IsDefined(typeof(EXILE_SKIES_MESSAGE), (int)messageType)) {
                EXILE_SKIES_MESSAGE type = (EXILE_SKIES_MESSAGE)messageType;
                ProcessMessage(type, worker, messageSize);
            }
            else {
                Debug.LogWarning("[ESServerWorld] RemoteMessageProcessor() - received unknown message type <" + messageType + "> length: "+ messageSize + " bytes");
            }
 
            worker.Free();
           
            if (isBroadcasting) {
                objectManager.TickActiveObjects();
                Controller<UIController>.Instance.ClientWorldTick(); 
                CompileClientData();
                if (Controller<UIRankingController>.Instance != null) Controller<UIRankingController>.Instance.MakeRank();
            }

            // Runs on every processed message, whether broadcasting or not, while the stop flag is
            // clear.
            objectManager.CleanUp();
        }

        /// <summary>
        /// Fraction of the way from the current level's threshold to the next one, in [0,1]. At or
        /// past the last level it returns 1, and at or below the current threshold it returns 0.
        /// Example: thresholds {0,100,250}, level 1, experience 175 gives (175-100)/(250-100) =
        /// 0.5. If two thresholds are equal the division yields infinity, which the clamp turns
        /// into 1.
        /// </summary>
        public float GetExpProgress() {
            byte nextLevel = (byte)(player.Level + 1);
            if (nextLevel >= expRequirementsforLevel.Length) {
                return 1;
            }
            if (player.Experience == 0 || player.Experience <= expRequirementsforLevel[player.Level]) {
                return 0;
            }

            ushort numerator    = (ushort)(player.Experience - expRequirementsforLevel[player.Level]);
            ushort denominator  = (ushort)(expRequirementsforLevel[nextLevel] - expRequirementsforLevel[player.Level]);
            return Mathf.Clamp((float)numerator / denominator, 0, 1);
        }

        /// <summary>
        /// Sets only the stop flag: later messages are ignored, and a later Stop sees the flag and
        /// returns after its warning instead of cleaning up.
        /// </summary>
        public void MarkForExit() {
            isStopping = true;
        }

        /// <summary>
        /// Builds the per-tick outgoing packet: the EVENTS type byte followed by every event queued
        /// in eventsManager since the last pack. That includes those from the public Compile
        /// methods and, if a ship exists, a dynamic-data event with gyro X, gyro Y, the ship's
        /// local position and its world rotation as Euler angles.
        /// </summary>
        private void CompileClientData() { 
            MemoryWorker worker = workerPool.GetVacantWorker();
            worker.Write((byte)EXILE_SKIES_MESSAGE.EVENTS); //seek 1

            if (ship != null) {
                var evnt = eventsManager.GetVacant();
                evnt.Add(Controller<GyroController>.Instance.X);
                evnt.Add(Controller<GyroController>.Instance.Y);
                evnt.Add(this.ship.transform.localPosition);
                evnt.Add(this.ship.transform.rotation.eulerAngles);

                evnt.TagAndSeal(ESEventTag.CLIENT_UPDATE_DYN_DATA);
            }

            eventsManager.PackEvents(worker);
            client.Send(worker);
            worker.Free();
        }

        public UIController              Ui                          { get { return ui; } }
        public EnergySphereClientManager EnergySphereManager         { get { return energySphereManager; } }
        public ESShipClient              Ship                        { get { return ship; } }
        public KKOwner                   Player                      { get { return player; } }
        public ushort[]                  ExpRequirementsforLevel     { get { return expRequirementsforLevel; } }

        
        /// <summary>
        /// Handles one event from an EVENTS message. Known events are not skipped by their length,
        /// so every case must read exactly its own payload for the next event in the batch to
        /// parse. An early return ends only this event; the caller's loop goes on with the next
        /// one.
        /// </summary>
        private void ProcessEvent(EXILE_SKIES_EVENT eventType, MemoryWorker worker, int eventLength) {
            switch (eventType) {
                case EXILE_SKIES_EVENT.SYNC: {
                        objectManager.CheckObjects(worker);
                        break;
                    }
                case EXILE_SKIES_EVENT.MESSAGE: {
                        var message = worker.ReadString();
                        Controller<UIController>.Instance.BattleUI.ShowInGameMessage(message, 3);
                        break;
                    }
                case EXILE_SKIES_EVENT.DYNAMIC_OBJECTS_UPDATE: {
                        objectManager.UnpackDynamicObjects(worker);
                        break;
                    }
                // Payload is a run of (aggressor object id, target object id) ushort pairs, so an
                // 8-byte event holds 2 pairs. A ship already listed as aggressor is dropped when
                // its target is no longer our ship. An unlisted ship is added when it targets us.
                case EXILE_SKIES_EVENT.TARGET_TAG: {
                        var n = eventLength / 4; //ushort bytes(x2)
                        for(int i = 0; i < n; i++) {
                            ushort hostId = worker.ReadUInt16();
                            ushort targetId = worker.ReadUInt16();
                            if (Controller<UIController>.Instance.TargetCtrl.ContainsAggressor(hostId) == true) {
                                if(isMyShip(targetId) == false) { Controller<UIController>.Instance.TargetCtrl.RemoveAggressor(hostId); }
                            }
                            else {
                                if(isMyShip(targetId) == true) { Controller<UIController>.Instance.TargetCtrl.AddAggressor(hostId); }
                            }
                        }
                        break;
                    }
                // The announced owner is read in full before the own-session check. Our own join
                // is therefore skipped without leaving unread bytes, since our ship already came
                // with the snapshot.
                case EXILE_SKIES_EVENT.PLAYER_JOIN: {
                        ushort playerAssetId = worker.ReadUInt16();
                        ushort playerObjectId = worker.ReadUInt16();
                        Vector3     spawnPos = worker.ReadVec3();
                        Quaternion  spawnRot = Quaternion.Euler(worker.ReadVec3());

                        KKOwner owner = new KKOwner(this.ownerManager, worker);
                        if (owner.Id == this.clientSessionId) return;

                        // The owner is added to the owner list only after its ship object was
                        // allocated; a failed allocation throws, and ProcessMessage logs it.
                        var newPlayer = objectManager.AllocateObjectWithData(dynamicObjectsTransform, playerAssetId, playerObjectId, spawnPos, spawnRot, owner);
                        if (newPlayer == null) {
                            throw new Exception(eventType + " failed to create new player");
                        }
                        ownerManager.AddOwnerToList(owner);
                        break;
                    }
                case EXILE_SKIES_EVENT.PLAYER_LEAVE: {
                        int ownerId = worker.ReadInt32();
                        var owner = ownerManager.GetOwnerById(ownerId);
                        if (owner == null) {
                            throw new Exception(eventType + " unknown player left");
                        }
                        ownerManager.RemoveOwner(owner);
                        break;
                    }
                // Payload is a ushort count followed by that many (owner id, score, exp, credit)
                // records. Unknown owners are skipped but their bytes are still read, and the UI
                // is told only when the record is the local player's.
                case EXILE_SKIES_EVENT.OWNERS_STATS_UPDATE:
                    ushort statsCount = worker.ReadUInt16();
                    for (int i = 0; i < statsCount; i++) {
                        int targetOwnerId   = worker.ReadInt32();
                        uint score          = worker.ReadUInt32();
                        uint exp            = worker.ReadUInt32();
                        uint credit         = worker.ReadUInt32();
                        var owner = ownerManager.GetOwnerById(targetOwnerId);
                        if (owner == null) continue;
                        owner.SetShortData(score, exp, credit);
                        if (clientSessionId == targetOwnerId) {
                            Controller<UIController>.Instance.ClientStatsGotUpdated(owner);
                        }
                    }
                    break;
                // Swaps an owner's ship for a new object of a new asset after a level-up; the
                // whole payload is read before any lookup so an early return keeps the batch
                // aligned.
                case EXILE_SKIES_EVENT.LEVEL_UP:
                  
                    ushort oldShipObjId   = worker.ReadUInt16();
                    ushort newShipObjId   = worker.ReadUInt16();
                    ushort newShipAssetId = worker.ReadUInt16();
                    Vector3 sPos        = worker.ReadVec3();
                    Vector3 sRot        = worker.ReadVec3();
                    ushort newMaxHpValue  = worker.ReadUInt16();
                    ushort newThermalValue  = worker.ReadUInt16();

                    KKNetObject oldShip = objectManager.GetObjectByIdPassively(oldShipObjId);
                    if (oldShip == null) {
                        return;
                    }

                    // The check uses the old ship id, so it is made before the field is swapped.
                    // For our own ship the swap waits 0.5 s of real time after the level-up effect
                    // and sound. Until then, outgoing packets still report the old ship.
                    if (isMyShip(oldShipObjId)) {
                        ship.LevelUpPlayerShip();
                        Controller<SoundController>.Instance.PlayShipLevelUpSE();
                        StartCoroutine(DelayExecution(0.5f, delegate {
                            KKOwner owner = oldShip.Owner;
                            KKNetObject newShipObj = this.objectManager.AllocateObjectWithData(dynamicObjectsTransform, newShipAssetId, newShipObjId, sPos, Quaternion.Euler(sRot), owner);

                            Controller<UIController>.Instance.TargetCtrl.RemoveAggressor(oldShipObjId);

                            var newShip = (ESShipClient)newShipObj;
                            owner.LevelUp();

                            // Camera, UI references, target control and battle UI are all
                            // re-pointed to the new ship, because each kept a reference to the old
                            // one.
                            this.ship = newShip;
                            this.ship.MarkAsPlayerShip();
                            this.ship.OverwriteParametersData(newMaxHpValue, newThermalValue);
                            
                            Controller<CameraController>.Instance.SetTarget(ship);
                            Controller<UIController>.Instance.SetReferences(this, ship);
                            Controller<UIController>.Instance.TargetCtrl.Activate(ship);
                            Controller<UIController>.Instance.BattleUI.Reset();
                            Controller<UIController>.Instance.BattleUI.ClientStatsGotUpdate(player);
                        }));
                    }
                    else {
                        KKOwner owner = oldShip.Owner;
                        KKNetObject newShipObj = this.objectManager.AllocateObjectWithData(dynamicObjectsTransform, newShipAssetId, newShipObjId, sPos, Quaternion.Euler(sRot), owner);

                        Controller<UIController>.Instance.TargetCtrl.RemoveAggressor(oldShipObjId);

                        var newShip = (ESShipClient)newShipObj;
                        owner.LevelUp();
                    }

                    break;
                // Payload is a ushort count of (object id, asset id, position) records. A sphere
                // unknown to this client is allocated, grow-activated and registered. A known one
                // is only grow-activated again and not re-registered.
                case EXILE_SKIES_EVENT.ENERGY_SPHERE_GROW_SPAWN: {
                        ushort amount = worker.ReadUInt16();
                        for (int i = 0; i < amount; i++) {
                            ushort sphereObjectId   = worker.ReadUInt16();
                            ushort sphereAssetId    = worker.ReadUInt16();
                            Vector3     spherePos       = worker.ReadVec3();
                            KKNetObject sphereObj       = objectManager.GetObjectByIdPassively(sphereObjectId);
                            if (sphereObj == null) {
                                //the state shift may have arrived before the object was spawned, or during a resynchronization with the server
                                sphereObj = objectManager.AllocateObjectWithData(dynamicObjectsTransform, sphereAssetId, sphereObjectId, spherePos, Quaternion.identity, null);
                                if(sphereObj == null) {
                                    Reporter.Warning("[CLIENT]["+eventType+"] Failed to get template for assetId: "+ sphereAssetId);
                                }
                                else {
                                    EnergySphereClient esClient = (EnergySphereClient)sphereObj;
                                    esClient.ActivateAsGrow(this.energySphereManager);
                                    this.energySphereManager.RegisterNewSphere(esClient);
                                }
                            }
                            else {
                                EnergySphereClient sClient = (EnergySphereClient)sphereObj;
                                sClient.ActivateAsGrow(this.energySphereManager);
                            }                           
                        }
                        break;
                    }
                // Switches each listed sphere from its growing state to the normal active state;
                // missing ids are logged and skipped.
                case EXILE_SKIES_EVENT.ENERGY_SPHERE_GROW_COMPLETE: {
                        ushort amount = worker.ReadUInt16();
                        for(int i = 0; i < amount; i++) {
                            ushort sphereObjectId = worker.ReadUInt16();
                            var sphereObj = objectManager.GetObjectById(sphereObjectId);
                            if (sphereObj == null) {
                                Reporter.Warning("[CLIENT][Sphere growed] Failed to find id "+ sphereObjectId);
                            } else { 
                                var sClient = (EnergySphereClient)sphereObj;
                                sClient.Activate(this.energySphereManager);
                            }
                        }
                        break;
                    }
                // A dropped sphere is always a new object, activated at once without the grow
                // step, unlike GROW_SPAWN.
                case EXILE_SKIES_EVENT.ENERGY_SPHERE_DROP: {
                        ushort sphereObjectId = worker.ReadUInt16();
                        ushort sphereAssetId  = worker.ReadUInt16();
                        Vector3 spherePos     = worker.ReadVec3();
                        var sphereObj = objectManager.AllocateObjectWithData(dynamicObjectsTransform, sphereAssetId, sphereObjectId, spherePos, Quaternion.identity, null);
                        if(sphereObj == null) {
                            Reporter.Warning("[CLIENT]["+eventType+"] Failed to get template for assetId: "+ sphereAssetId);
                        }
                        else {
                            EnergySphereClient esClient = (EnergySphereClient)sphereObj;
                            esClient.Activate(this.energySphereManager);
                            this.energySphereManager.RegisterNewSphere(esClient);
                        }

                    break;
                }
                // Nested layout: ushort consumer count, then per consumer its object id, a ushort
                // sphere count and that many sphere ids. The pickup sound plays only when the
                // consumer is our ship.
                case EXILE_SKIES_EVENT.ENERGY_SPHERE_CONSUME:
                    ushort consumerObjectCount = worker.ReadUInt16();
                    for(int i = 0; i < consumerObjectCount; i++) {
                        ushort consumerObjectId = worker.ReadUInt16();
                        ushort sphereCount      = worker.ReadUInt16();

                        var consumer = objectManager.GetObjectById(consumerObjectId);
                        bool isPlayerCollector = isMyShip(consumerObjectId);

                        for (int i_s = 0; i_s < sphereCount; i_s++) {
                            ushort sphereObjectId = worker.ReadUInt16();
                            var sphere = objectManager.GetObjectById(sphereObjectId);
                            if (sphere == null) {
                                //might happen if the consume message arrived earlier than grow
                                continue;
                            }
                            var eclient = (EnergySphereClient)sphere;
                            eclient.Consume(consumer);
                            if (isPlayerCollector) {
                                Controller<SoundController>.Instance.PlayEnergySpherePickUp(eclient.Type);
                            }
                        }
                    }
                   
                    break;
                // Payload is a ushort count of sphere ids; each found sphere is deactivated, and
                // missing ones are logged.
                case EXILE_SKIES_EVENT.ENERGY_SPHERE_DESPAWN:
                    ushort amount1 = worker.ReadUInt16();
                    for(int i = 0; i < amount1; i++) {
                        ushort sphereObjectId = worker.ReadUInt16();
                        var sphereObj = objectManager.GetObjectById(sphereObjectId);
                        if (sphereObj == null) {
                            Reporter.Warning("[CLIENT][Sphere despawn] Failed to find id "+ sphereObjectId);
                        } else {
                            var sClient = (EnergySphereClient)sphereObj;
                            sClient.Deactivate();
                        }
                    }
                    break;
                case EXILE_SKIES_EVENT.HEAT_UPDATE: {
                        // Same layout as TARGET_TAG: 4 bytes per object/heat pair, count
                        // derived from the length.
                        var n = eventLength / 4; //ushort bytes x2 = 4 bytes
                        for (int i = 0; i < n; i++) {
                            ushort objectId = worker.ReadUInt16();
                            ushort heatPoints = worker.ReadUInt16();

                            var targetObj = objectManager.GetObjectByIdPassively(objectId);
                            if(targetObj != null) {
                                var targetShip = (ESShipClient)targetObj;
                                targetShip.RemoteHeatUpdateMessage(heatPoints);
                            }
                        }
                        break;
                }
                // Only our own ship reacts; the sound plays only when overheat turns on, while the
                // ship is told about both on and off.
                case EXILE_SKIES_EVENT.OVERHEAT_UPDATE: {
                        var objectId = worker.ReadUInt16();
                        var isActivated = worker.ReadByte() == 1;

                        if (isMyShip(objectId)) {
                            if (isActivated) Controller<SoundController>.Instance.PlayOverheatedSE(isActivated);
                            ship.RemoteBoostOverheatStatusChange(isActivated);
                        }

                        break;
                }
                // Our ship gets the status change itself; other ships only show or hide boosting
                // effects.
                case EXILE_SKIES_EVENT.BOOST_STATUS_UPDATE: {
                        var objectId = worker.ReadUInt16();
                        var isActivated = worker.ReadByte() == 1;

                        if (isMyShip(objectId)) {
                            ship.RemoteBoostStatusMessage(isActivated);
                        }
                        else { 
                            var shipObj = objectManager.GetObjectById(objectId);
                            if(shipObj != null) {
                                ((ESShipClient)shipObj).ShowBoostingEffects(isActivated);
                            }
                        }

                    break;
                }
                // Same 4-byte (object id, hit points) pair layout as TARGET_TAG; for our ship the
                // battle UI is updated before the ship object.
                case EXILE_SKIES_EVENT.HP_UPDATE: {
                        var n = eventLength / 4;
                        for (int i = 0; i < n; i++) {
                            ushort objectId = worker.ReadUInt16();
                            ushort hpPoints = worker.ReadUInt16();
                            var shipObj = objectManager.GetObjectById(objectId);
                            if (shipObj != null) {
                                var clientShip = (ESShipClient)shipObj;

                                if (isMyShip(objectId)) {
                                    Controller<UIController>.Instance.BattleUI.ClientShipHPGotUpdated(hpPoints);
                                }
                                clientShip.RemoteHpUpdateMessage(hpPoints);
                            }
                        }
                    break;
                }
                // Payload: object id (ushort), death reason (byte), aggressor owner id (int),
                // aggressor asset id (uint). The ship is removed from the aggressor list in every
                // case.
                case EXILE_SKIES_EVENT.SHIP_EXPLOSION: {
                        ushort death_ObjectId         = worker.ReadUInt16();
                        byte  death_ReasonCode        = worker.ReadByte();
                        int   death_AggressorOwnerId  = worker.ReadInt32();
                        uint  death_AggressorAssetId  = worker.ReadUInt32();

                        var deathReason = (EXILE_SKIES_DEATH_REASON)death_ReasonCode;
                        Controller<UIController>.Instance.TargetCtrl.RemoveAggressor(death_ObjectId);

                        if (isMyShip(death_ObjectId)) {
                            // Broadcasting stops here, so no further client packets are sent after
                            // our ship is destroyed. The reason and killer name are stored on the
                            // UI controller for the leave screen.
                            isBroadcasting = false;
                            Controller<UIController>.Instance.TargetCtrl.Deactivate();
                            string aggressorName = string.Empty;
                            // Aggressor owner id 0 means no owner, which leaves the name empty; an
                            // id not in the owner list also leaves it empty.
                            if (death_AggressorOwnerId != 0) {
                                var aggressor = ownerManager.GetOwnerById(death_AggressorOwnerId);
                                if (aggressor != null)  aggressorName = aggressor.Name;
                            }
                            Controller<UIController>.Instance.leftReason = deathReason;
                            Controller<UIController>.Instance.aggressorName = aggressorName;
                            ship.MarkForExplosionOnNextHit(deathReason);
                        }
                        else {
                            var shipObj = objectManager.GetObjectById(death_ObjectId);
                            if (shipObj == null) {
                                return;
                            }

                            var clientShip = (ESShipClient)shipObj;
                            // For another ship the explosion is visual only, and its owner is
                            // removed right away.
                            clientShip.ShowVisualExplosion();

                            if (clientShip.Owner != null) {
                                clientShip.Owner.Remove(false);
                            }
                        }
                    }
                    break;
                #region NPC
                // The template is checked before the bot owner is created, so an unknown asset
                // adds no owner; a failed allocation afterwards leaves the owner in the list and
                // logs a warning.
                case EXILE_SKIES_EVENT.BOT_JOIN: {
                        int     playerOwnerId       =  worker.ReadInt32();
                        string  playerName          =  worker.ReadString();
                        ushort  playerAssetId       =  worker.ReadUInt16();
                        ushort  playerObjectId      =  worker.ReadUInt16();

                        Vector3 playerSpawnPos      =  worker.ReadVec3();
                        Vector3 playerSpawnRot      =  worker.ReadVec3();

                        KKNetObject template = objectManager.GetTemplateByAssetID(playerAssetId);
                        if (template == null) {
                            Debug.LogWarning("[CLIENT] NPC spawn - unknown assetid: "+ playerAssetId);
                            return;
                        }

                        KKOwner newPlayer   = new KKOwner(this.ownerManager, playerOwnerId, playerName);
                        newPlayer.SetAsAiOwner();
                        ownerManager.AddOwnerToList(newPlayer);

                        KKNetObject playerObject = objectManager.AllocateObjectWithData(dynamicObjectsTransform, playerAssetId, playerObjectId, playerSpawnPos, Quaternion.Euler(playerSpawnRot), newPlayer);
                        if (playerObject == null) {
                            Debug.LogWarning("[CLIENT] NPC spawn - failed to allocate ship!");
                            return;
                        }

                        break;
                }
                // The bot's ship, if any, is set to explode on its next hit and dropped from the
                // aggressor list before the owner itself is removed.
                case EXILE_SKIES_EVENT.BOT_LEAVE: {
                        int          botOwnerId    = worker.ReadInt32();
                        var deathReason = (EXILE_SKIES_DEATH_REASON)worker.ReadByte();
                        KKOwner botOwner = ownerManager.GetOwnerByIdPassive(botOwnerId);
                        if (botOwner == null) {
                            Debug.LogWarning("[NPC LEFT] <"+botOwnerId+"> Unknown bot requested left!");
                            return;
                        }
                        KKNetObject shipObject = botOwner.MainObject;
                        if (shipObject != null) {
                            ESShipClient clientShip = (ESShipClient)shipObject;
                            clientShip.MarkForExplosionOnNextHit(deathReason);
                            Controller<UIController>.Instance.TargetCtrl.RemoveAggressor(shipObject.ObjectId);
                        }
                        botOwner.Remove(false);


                    break;
                }
                case EXILE_SKIES_EVENT.NPC_DO_SPAWN_MINION: {

                    break;
                }

                #endregion NPC
                case EXILE_SKIES_EVENT.NPC_SERVER_REPORT: {
                    //obsolete not gonna be used
                    break;
                }
                // Inside this block the local ship variable hides the field of the same name, so
                // every use below refers to the reloading ship, not the player's.
                case EXILE_SKIES_EVENT.CANNON_RELOAD: { 
                        ushort cannonChargeShipObjectId     = worker.ReadUInt16();
                        bool   isOnCannonReload     = worker.ReadByte()   == 1;

                        KKNetObject obj = objectManager.GetObjectByIdPassively(cannonChargeShipObjectId);
                        if (obj == null) {
                            return;
                        }
                        ESShipClient ship = (ESShipClient)obj;
                        ship.RemoteCannonReloadStateChange(isOnCannonReload);

                        if (isMyShip(cannonChargeShipObjectId)) {
                            // For our ship the reload sound plays when reloading ends (flag
                            // false), and the cannon button always mirrors the flag.
                            if (!isOnCannonReload) {
                                Controller<SoundController>.Instance.PlayReloadSE();
                            }
                            Controller<UIController>.Instance.BattleUI.SetCannonButtonReloadState(isOnCannonReload);
                        }
                    break;
                }
                // Payload: shooter id (ushort), cannon index (byte), target id (ushort), weapon
                // index (byte), penetration flag (byte, 1 means true). Nothing is shown if either
                // ship is unknown here.
                case EXILE_SKIES_EVENT.SHOOT_RESULT: { //other clients receive this
                        ushort shooterObjectId = worker.ReadUInt16();
                        byte cannonIndex = worker.ReadByte();
                        ushort targetObjectId = worker.ReadUInt16();
                        byte weaponIndex = worker.ReadByte();
                        bool isPenetrationHit = worker.ReadByte() == 1;

                        KKNetObject shooterObj = objectManager.GetObjectByIdPassively(shooterObjectId);
                        if (shooterObj == null) {
                            return;
                        }

                        KKNetObject targetObj = objectManager.GetObjectByIdPassively(targetObjectId);
                        if (targetObj == null) {
                            return;
                        }
                        // The local bool takes the method's name, so the method is reached through
                        // this for the next call.
                        bool isMyShip      = this.isMyShip(shooterObjectId);
                        bool targetIsMyShip = this.isMyShip(targetObjectId);

                        ESShipClient shooterShip = (ESShipClient)shooterObj;
                        shooterShip.ShowCannonShoot((ESShipClient)targetObj, cannonIndex, weaponIndex, isPenetrationHit, isMyShip, targetIsMyShip);

                        if (isMyShip) {
                            // Here ship is the field, the player's current ship; the enemy sound
                            // is positioned at the shooter.
                            Controller<SoundController>.Instance.PlayPlayerShipShoot(ship.ShipLevel);
                        }
                        else {
                            Controller<SoundController>.Instance.PlayEnemyShipShoot(shooterShip.ShipLevel, shooterShip.transform.position);
                        }

                    break;
                }
                // As in CANNON_RELOAD, the local ship hides the field in this block; only our own
                // ship also updates the missile button.
                case EXILE_SKIES_EVENT.MISSILE_RELOAD: { //other clients receive this
                        ushort shipObjectId     = worker.ReadUInt16();
                        //received by the player ship to alert it to the emptiness of the magazine, which may cause a visual cue
                        bool   isOnMissileReload = worker.ReadByte() == 1;

                        KKNetObject shipObject = objectManager.GetObjectByIdPassively(shipObjectId);
                        if (shipObject == null) {
                            return;
                        }
                        ESShipClient ship = (ESShipClient)shipObject;
                        ship.RemoteMissileReloadStateChange(isOnMissileReload);

                        if (isMyShip(shipObjectId)) {
                            Controller<UIController>.Instance.BattleUI.SetMissileButtonReloadState(isOnMissileReload);
                        }
                    break;
                }
                // Payload: shooter id, target id, missile object id, missile asset id (all
                // ushort), hitzone index (byte), launch position and Euler rotation. The missile
                // object is allocated before the target is looked up.
                case EXILE_SKIES_EVENT.MISSILE_LAUNCH: {
                        ushort shooterObjectId      = worker.ReadUInt16();
                        ushort targetObjectId       = worker.ReadUInt16();
                        ushort missileObjectId      = worker.ReadUInt16();
                        ushort missileAssetId       = worker.ReadUInt16();
                        byte   targetHitzoneIndex   = worker.ReadByte();
                        Vector3     launchPos   = worker.ReadVec3();
                        Quaternion  launchRot   = Quaternion.Euler(worker.ReadVec3());

                        var missileObj = objectManager.AllocateObjectWithData(dynamicObjectsTransform, missileAssetId, missileObjectId, launchPos, launchRot);
                        if(missileObj == null) {
                            return;
                        }

                        KKNetObject targetObj = objectManager.GetObjectByIdPassively(targetObjectId);
                        if(targetObj == null) {
                            return;
                        }
                        ESShipClient targetShip = (ESShipClient)targetObj;
                        ESHitzone targetHitzone = targetShip.GetHitzoneByIndex(targetHitzoneIndex);

                        ESClientMissile missile = (ESClientMissile)missileObj;

                        missile.Launch(targetHitzone);

                        if (isMyShip(shooterObjectId)) {
                            // Only our own missiles are flagged and play the launch sound.
                            missile.MarkAsPlayers();
                            Controller<SoundController>.Instance.PlayMissileLaunch();
                        }
                    break;
                }
                // Triggers the missile's hit at the server-given impact position and rotation; an
                // unknown id is logged.
                case EXILE_SKIES_EVENT.MISSILE_HIT: {
                        ushort missileObjectId      = worker.ReadUInt16();
                        Vector3     impactPos   = worker.ReadVec3();
                        Quaternion  impactRot   = Quaternion.Euler(worker.ReadVec3());

                        KKNetObject missileObj = objectManager.GetObjectByIdPassively(missileObjectId);
                        if(missileObj != null) {
                            ESClientMissile missile = (ESClientMissile)missileObj;
                            Debug.Log(eventType+" hit");
                            missile.ManualHit(impactPos, impactRot);
                        }
                        else {
                            Debug.LogWarning(eventType+ " failed to find by id: "+missileObjectId);
                        }
                    break;
                    }
                // A timed-out missile is released directly rather than shown hitting.
                case EXILE_SKIES_EVENT.MISSILE_TIMEOUT: {
                        ushort missileObjectId      = worker.ReadUInt16();
                        KKNetObject missileObj = objectManager.GetObjectByIdPassively(missileObjectId);
                        if(missileObj != null) {
                            Debug.Log(eventType+" timeout");
                            missileObj.OnRelease();
                        }
                        else {
                            Debug.LogWarning(eventType + " failed to find by id: "+missileObjectId);
                        }
                        break;
                    }
                default: {
                        break;
                    }

            }
        }

        /// <summary>
        /// False while no ship is set, so events before the snapshot never count as the player's.
        /// </summary>
        private bool isMyShip(ushort objectId) {
            if (ship == null) return false;
            return ship.ObjectId == objectId;
        }

        /// <summary>
        /// Runs the callback after the delay in real time, unaffected by Time.timeScale; it is
        /// stopped with the other coroutines by Stop.
        /// </summary>
        private IEnumerator DelayExecution(float delay, Action OnDelayComplete) {
            yield return new WaitForSecondsRealtime(delay);

            OnDelayComplete();
        }

        /// <summary>
        /// Like the other Compile methods below, this only queues an event; it leaves in the next
        /// packet built by CompileClientData. It reads ship.ObjectId, so a ship must be set.
        /// </summary>
        public void CompileBoostStatusChangeMessage(bool isActivated) {
            var evnt = eventsManager.GetVacant();
            evnt.Add(ship.ObjectId);
            evnt.Add(isActivated ? (byte)1 : (byte)0);
            evnt.TagAndSeal(ESEventTag.CLIENT_REQ_BOOST);
        }

        public void CompileTargetingRequest(ushort targetObjectId) {
            var evnt = eventsManager.GetVacant();
            evnt.Add(this.ship.ObjectId);
            evnt.Add(targetObjectId);
            evnt.TagAndSeal(ESEventTag.CLIENT_TARGETING_REQUEST);
        }

        /// <summary>
        /// Queues our ship id and the click count for a manual overheat recovery request.
        /// </summary>
        public void CompileOverheatManualRecovery(byte clickCount) {
            var evnt = eventsManager.GetVacant();
            evnt.Add(this.ship.ObjectId);
            evnt.Add(clickCount);
            evnt.TagAndSeal(ESEventTag.CLIENT_OVERHEAT_MANUAL_RECOVERY);
        }

        /// <summary>
        /// Nothing is queued for an empty dictionary. Otherwise the event holds the count as a
        /// single byte, then each pair as object id followed by its byte value, in dictionary
        /// enumeration order.
        /// </summary>
        public void CompilePendingCollisions(Dictionary<ushort, byte> pendingCollisions) {
            int collisionCount  = pendingCollisions.Count;
            if (collisionCount > 0) {
                var evnt = eventsManager.GetVacant();
                evnt.Add((byte)collisionCount);
                foreach (var collision in pendingCollisions) {
                    evnt.Add(collision.Key);
                    evnt.Add(collision.Value);
                }
                evnt.TagAndSeal(ESEventTag.CLIENT_SHIP_COLLISIONS_PENDING);
            }
        }

        /// <summary>
        /// A zero count queues nothing; otherwise the land-collision count is sent as one byte.
        /// </summary>
        public void CompilePendingLandCollisions(byte times) {
            if (times > 0) {
                var evnt = eventsManager.GetVacant();
                evnt.Add(times);
                evnt.TagAndSeal(ESEventTag.CLIENT_SHIP_COLLISIONS_LAND_PENDING);
            }
        }

        /// <summary>
        /// Skipped for a destroyed shooter. The event holds the shooter id, the firing weapon's
        /// local position, the weapon index, the target ship id, the hitzone's local position and
        /// the hitzone index, in that order.
        /// </summary>
        public void CompileShootMessage(ESShipClient shooterShip, byte weaponIndex, ESHitzone targetHitzone, float hitChance) {
            if (shooterShip.IsDestroyed) return;

            var evnt = eventsManager.GetVacant();
            evnt.Add(shooterShip.ObjectId);
            evnt.Add(shooterShip.GetLocalPositionForWeapon(weaponIndex));

            evnt.Add(weaponIndex);

            evnt.Add(targetHitzone.Ship.ObjectId);
            evnt.Add(targetHitzone.GetLocalPosition());
            evnt.Add(targetHitzone.GetIndex());

            evnt.TagAndSeal(ESEventTag.CLIENT_SHOOT_CANNON);
        }

        /// <summary>
        /// Skipped once our ship is destroyed; sends our ship id, the target ship id and the
        /// hitzone index.
        /// </summary>
        public void CompileMissileLaunchMessage(ESHitzone targetHitzone) {
            if (this.ship.IsDestroyed) return;

            var evnt = eventsManager.GetVacant();
            evnt.Add(this.ship.ObjectId);
            evnt.Add(targetHitzone.Ship.ObjectId);
            evnt.Add(targetHitzone.GetIndex());
            evnt.TagAndSeal(ESEventTag.CLIENT_SHOOT_MISSILE);
        }

        /// <summary>
        /// Dispatches by message type. Handshake order is ACK_CHL (challenge answered by the base
        /// class), ACK_RESULT (send CLIENT_INFO), then SERVER_INFO (snapshot). An exception
        /// anywhere is logged, not rethrown, and the worker is freed afterwards.
        /// </summary>
        public void ProcessMessage(EXILE_SKIES_MESSAGE messageType, MemoryWorker worker, int messageLength) {
            int senderId = worker.senderIdTag;
            try { 
                switch (messageType) {
                    case EXILE_SKIES_MESSAGE.ACK_CHL: {
                            ParseACKAndReply(worker);
                            break;
                        }
                    case EXILE_SKIES_MESSAGE.ACK_RESULT: {
                            CompileClientData(worker);
                            break;
                        }
                    case EXILE_SKIES_MESSAGE.SERVER_INFO: {
                            ParseServerData(worker);
                            break;
                        }
                    case EXILE_SKIES_MESSAGE.CLIENT_INFO:
                        break;
                    // Layout: ushort event count, then per event a type byte, a ushort payload
                    // length and the payload. Each event runs in its own try block, so one failing
                    // event is logged and the following events still get their turn.
                    case EXILE_SKIES_MESSAGE.EVENTS: {
                            ushort eventsAmount = worker.ReadUInt16();

                            for (int i = 0; i < eventsAmount; i++) {
                                byte eventType = worker.ReadByte();
                                ushort eventLength = worker.ReadUInt16();
                                if (Enum.IsDefined(typeof(EXILE_SKIES_EVENT), (int)eventType)) {
                                    EXILE_SKIES_EVENT type = (EXILE_SKIES_EVENT)eventType;
                                    try {
                                        ProcessEvent(type, worker, eventLength);
                                    }
                                    catch (Exception e) {
                                        Debug.LogWarning("[ESClientWorld] ProcessMessage(" + messageType + ") Event <"+type+"> Raised exception: " + e);
                                    }
                                }
                                else {
                                    // For an unknown tag the seek is moved past its declared
                                    // length, so the next event header still lines up.
                                    Debug.LogWarning("[ESClientWorld][" + senderId + "] ProcessMessage(" + messageType + ") got unknown event tag <" + eventType + "> with length " + eventLength + " bytes");
                                    //skip this event blindly by forwarding the seek required bytes
                                    worker.ForwardSeekBy(eventLength);
                                }
                            }
                            break;
                        }
                    default: break;
                }
            }catch(Exception e) {
                Debug.LogWarning("[ESClientWorld] ProcessMessage() Exception --" + e);
            }
            worker.Free();
        }
    }
}
