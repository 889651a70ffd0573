/*
 * Keeps every networked object on one side of a replicated session, keyed by a 16-bit object id,
 * and builds new ones from templates, either by reusing pooled copies or by instantiating fresh
 * ones. Init builds one pool per poolable template and starts a LOD coroutine, and SetOwnerManager
 * must be called before unpacking any snapshot that carries owners. Allocation goes through
 * AllocateObjectWithId and ActivateObject, which register the object in the objects dictionary.
 * Removal is queued and only applied by CleanUp, which runs at the end of each TickActiveObjects.
 * The Pack methods write state into a MemoryWorker, and the Unpack and CheckObjects methods read
 * it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;
using UnityEngine;

namespace DRAVOLIN.Networking
{
    public sealed class KKNetObjectManager : MonoBehaviour
    {
        #region INNER VARIABLES
        /// <summary>
        /// Templates set in the inspector; PreloadCollection appends more at runtime, and pools are
        /// built per poolable entry.
        /// </summary>
        [SerializeField]
        private List<KKNetObject> objectsTemplates = new List<KKNetObject>(20);

        /// <summary>
        /// Cached size of objectsTemplates that bounds the template lookups, so entries added
        /// straight to the ObjectsTemplates list are not found until Init or PreloadCollection
        /// refreshes this value.
        /// </summary>
        [NonSerialized] private int					templatesCount					= 0;
        [NonSerialized] private Transform			poolRootTransform				= null;
        [NonSerialized] private KKOwnerManager		ownerManager					= null;

        private readonly System.Random					random							= new System.Random();
        /// <summary>
        /// Registry of live networked and static objects by id; IGNORED objects never enter it, so
        /// they are not ticked, packed or checked against the server.
        /// </summary>
        [NonSerialized] private readonly Dictionary<ushort, KKNetObject> objects						= new Dictionary<ushort, KKNetObject>(1000);
        /// <summary>
        /// Pools keyed by ObjectTag; each list holds every copy made for that tag, whether reserved
        /// or vacant.
        /// </summary>
        [NonSerialized] private readonly Dictionary<string, List<KKNetObject>> pool = new Dictionary<string, List<KKNetObject>>(20);
        /// <summary>
        /// Deferred removal queue filled by RemoveObject and emptied by CleanUp, so the registry is
        /// not changed while it is being walked.
        /// </summary>
        [NonSerialized] private readonly List<KKNetObject> objectsToBeRemoved			= new List<KKNetObject>(200);
        /// <summary>
        /// Next candidate id for AllocateObject; it cycles through 5000 to 65534 and resets to 5000
        /// when it reaches 65535.
        /// </summary>
        [NonSerialized] private ushort				assignableObjectId				= 5000;
        [NonSerialized] private string				omTag							= string.Empty;
        #endregion

        #region INIT
        /// <summary>
        /// Pools must exist before templatesCount is read and the LOD loop starts, because pool
        /// creation fills lodObjects.
        /// </summary>
        public void Init (string tag)
        {
            omTag				= tag;

            CreatePool();
            templatesCount		= objectsTemplates.Count;

            StartLodCoroutine();
        }
        public void SetOwnerManager (KKOwnerManager ownerManager)
        {
            this.ownerManager	= ownerManager;
        }
        #endregion

        #region PRELOADER
        /// <summary>
        /// Loads preset objects to the manager.
        /// </summary>
        public void PreloadCollection (KKNetObjectCollection collection, bool appendToPool = false)
        {
            // Each template is appended even if an equal one is already present; lookups return
            // the first match, so a duplicate asset id is shadowed by the earlier entry.
            int count = collection.ObjectsCollection.Count;

            for (int i = 0; i < count; i++)
            {
                KKNetObject netObject			= collection.ObjectsCollection[i].NetObject;
                objectsTemplates.Add(netObject);

                // Pools are only built on request, so a preloaded poolable template with
                // appendToPool false has no pool, and allocating it later fails with the
                // missing-pool error.
                if (appendToPool && netObject.IsPoolable)
                {
                    CreatePoolForObject(netObject);
                }
            }

            templatesCount						= objectsTemplates.Count;
        }
        /// <summary>
        /// Linear scan over the first templatesCount templates that returns the first AssetId
        /// match, or null after logging a warning.
        /// </summary>
        public KKNetObject GetTemplateByAssetID (ushort assetId)
        {
            for (int i = 0; i < templatesCount; i++)
            {
                if (objectsTemplates[i].AssetId == assetId)
                {
                    return objectsTemplates[i];
                }
            }

            Verbose.UWarning("[ObjectManager] GetTemplateByAssetID(" + assetId + ") Failed to find template by this id!");

            return null;
        }
        /// <summary>
        /// Same scan as GetTemplateByAssetID, but it matches on ObjectTag, which is also the key of
        /// the pool dictionary.
        /// </summary>
        public KKNetObject GetTemplateByAssetName (string assetName)
        {
            for (int i = 0; i < templatesCount; i++)
            {
                if (objectsTemplates[i].ObjectTag == assetName)
                {
                    return objectsTemplates[i];
                }
            }

            Verbose.UWarning("[ObjectManager] GetTemplateByAssetName(" + assetName + ") Failed to find template by this name!");

            return null;
        }
        #endregion

        #region STATIC OBJECTS
        /// <summary>
        /// Adds object to manager without network replication.
        /// </summary>
        public void AddStaticObject (KKNetObject staticObject)
        {
            // Only STATIC objects are accepted; the object keeps whatever ObjectId it already has,
            // and Dictionary.Add throws ArgumentException if that id is already registered.
            if (staticObject.ObjectType != NET_OBJECT_TYPE.STATIC)
            {
                Verbose.UWarning("[KKNetObjectManager] AddStaticObject(" + staticObject.AssetId + ") - object is not a static type!");
                return;
            }

            objects.Add(staticObject.ObjectId, staticObject);
        }
        #endregion

        #region OBJECT GETTERS
        #region GET OBJECT BY ID
        /// <summary>
        /// Logs a warning on a miss; use GetObjectByIdPassively where a missing id is expected.
        /// </summary>
        public KKNetObject GetObjectById (ushort objectId)
        {
            if (objects.TryGetValue(objectId, out KKNetObject result))
            {
                return result;
            }

            Verbose.UWarning("[KKNetObjectManager] GetObjectById(" + objectId + ") - not found");

            return null;
        }
        public KKNetObject GetObjectByIdPassively (ushort objectId)
        {
            return objects.TryGetValue(objectId, out KKNetObject result) ? result : null;
        }
        #endregion
        #endregion

        #region TICK
        /// <summary>
        /// Updates all active objects.
        /// </summary>
        public void TickActiveObjects ()
        {
            try
            {
                // Ticks a snapshot of the values, so objects added or removed from the registry
                // during a Tick do not break the walk. The loop runs from the end of the snapshot.
                List<KKNetObject> objs				= new List<KKNetObject>(objects.Values);
                for (int i = objs.Count - 1; i >= 0; i--)
                {
                    objs[i].Tick();
                }
            }
            catch (Exception e)
            {
                // An exception skips the ticks still pending in this frame, but CleanUp below
                // still runs.
                Debug.Log("TickActiveObjects() - " + e);
            }

            CleanUp();
        }
        #endregion

        #region ALLOCATION
        /// <summary>
        /// Allocates new object from template and assigns it a free objectId
        /// </summary>
        public KKNetObject AllocateObject (Transform parent, ushort assetId, Vector3 position, Quaternion rotation, KKOwner owner = null)
        {
            KKNetObject template			= GetTemplateByAssetID(assetId);
            if (template == null) return null;

            // The loop tries the current counter value and advances the counter every pass. For
            // example, with the counter at 5000 and id 5000 taken but 5001 free: objectId 5000 is
            // taken, so it becomes 5001, the counter moves to 5002, 5001 is free, and the loop
            // breaks with 5001.
            ushort objectId						= assignableObjectId;
            while (true)
            {
                assignableObjectId++;
                if (assignableObjectId == ushort.MaxValue)
                {
                    assignableObjectId		= 5000;
                }
                if (objects.ContainsKey(objectId) == false)
                {
                    break;
                }
                objectId						= assignableObjectId;
            }
            if (objectId == 0)
            {
                Verbose.UError("[ObjectManager] AllocateObject(" + assetId + ") failed to find vacant objectId! Active objects: " + objects.Count);
                return null;
            }

            return AllocateObjectWithId(parent, template, objectId, position, rotation, owner);
        }
        /// <summary>
        /// Same id search as the asset-id overload, but the template is found by name and the owner
        /// must be passed.
        /// </summary>
        public KKNetObject AllocateObject (Transform parent, string templateName, Vector3 position, Quaternion rotation, KKOwner owner)
        {
            KKNetObject template			= GetTemplateByAssetName(templateName);
            if (template == null) return null;

            ushort objectId						= assignableObjectId;
            while (true)
            {
                assignableObjectId++;
                if (assignableObjectId == ushort.MaxValue)
                {
                    assignableObjectId		= 5000;
                }
                if (objects.ContainsKey(objectId) == false)
                {
                    break;
                }
                objectId						= assignableObjectId;
            }
            if (objectId == 0)
            {
                Verbose.UError("[ObjectManager] AllocateObject(" + templateName + ") failed to find vacant objectId! Active objects: " + objects.Count);
                return null;
            }

            return AllocateObjectWithId(parent, template, objectId, position, rotation, owner);
        }
        /// <summary>
        /// Allocates particle systems which are not replicated by the network.
        /// </summary>
        public KKNetObject AllocateNonNetworkPoolObject (Transform parent, string templateName, Vector3 position, Quaternion rotation)
        {
            KKNetObject template			= GetTemplateByAssetName(templateName);
            if (template == null) return null;

            if (template.ObjectType != NET_OBJECT_TYPE.IGNORED)
            {
                Verbose.UError("[ObjectManager] " + templateName + " is not set as ignored type!");
                return null;
            }

            string tag							= template.ObjectTag;
            if (string.IsNullOrEmpty(tag) == true)
            {
                Verbose.UError("[ObjectManager] :Pool " + template.AssetId + " has no template tag! (" + template.name + ")");
                return null;
            }

            // The pool for this tag must already exist, either from Init or from PreloadCollection
            // with appendToPool; otherwise the dictionary indexer throws KeyNotFoundException.
            List<KKNetObject> poolList			= pool[tag];
            int count							= poolList.Count;
            for (int i = 0; i < count; i++)
            {
                if (poolList[i].TryReserve(out KKNetObject instance, parent, position, rotation) == true)
                {
                    return instance;
                }
            }

            return null;
        }
        /// <summary>
        /// Always results in new object instance allocation - should be used ONLY when a new object appears on the clients machine.
        /// Ignores already allocated objects by ID
        /// </summary>
        public KKNetObject AllocateObjectWithData (Transform parent, ushort assetId, ushort objectId, Vector3 position, Quaternion rotation, KKOwner owner = null)
        {
            KKNetObject template			= GetTemplateByAssetID(assetId);
            if (template == null)
            {
                Verbose.UWarning("[ObjectManager] Failed to find template for asset id: " + assetId);
                return null;
            }
            if (objects.ContainsKey(objectId) == true)
            {
                Verbose.UWarning("[ObjectManager] Object with same id (" + objectId + " | Asset: " + assetId + ") already exists!");
                return objects[objectId];
            }

            return AllocateObjectWithId(parent, template, objectId, position, rotation, owner);
        }
        /// <summary>
        /// Poolable templates reuse the first vacant pooled copy or, if IsExpandable is set, add
        /// one more copy to the pool; other templates are always instantiated fresh with no pool
        /// parent. In every case ActivateObject assigns the id and owner.
        /// </summary>
        private KKNetObject AllocateObjectWithId (Transform parent, KKNetObject template, ushort objectId, Vector3 position, Quaternion rotation, KKOwner owner, Transform leasingTransform = null)
        {
            if (template.IsPoolable == true)
            {
                string objectTag			= template.ObjectTag;
                if (string.IsNullOrEmpty(objectTag) == true)
                {
                    Verbose.UError("[ObjectManager] AllocateObjectWithId:Pool " + template.AssetId + " has no template tag! (" + template.name + ")");
                    return null;
                }

                if (pool.ContainsKey(objectTag) == false)
                {
                    Verbose.UError("[ObjectManager] AllocateObjectWithId:Pool <" + objectTag + "> does not exists in the pool!");
                    return null;
                }

                // TryReserve is expected to succeed only on a vacant copy and to place it under
                // parent at the given pose, handing back the instance to activate.
                List<KKNetObject> poolList		= pool[objectTag];
                int count						= poolList.Count;
                for (int i = 0; i < count; i++)
                {
                    if (poolList[i].TryReserve(out KKNetObject instance, parent, position, rotation) == true)
                    {
                        if (poolList[i].Owner != null)
                        {
                            Verbose.ULog("|##| ObjectManager - reserving new object with owner assigned!");
                        }

                        ActivateObject(instance, objectId, owner);
                        return instance;
                    }
                }

                if (template.IsExpandable == false)
                {
                    Verbose.UWarning("[ObjectManager] AllocateObjectWithId:Pool failed to find vacant for " + template.AssetId + "");
                    return null;
                }

                // The expansion copy is parented under this tag's pool container, and it is named
                // from the pool size before the add: with 8 copies, the new one becomes name_8.
                Transform poolTransform			= poolRootTransform.Find("P_" + objectTag);
                KKNetObject pooledObject		= Instantiate(template, poolTransform);
                pooledObject.name				= template.name + "_" + count;

                // Gives the copy the same manager and home container as the copies built in
                // CreatePoolForObject, then reserves it directly because it is known to be vacant.
                pooledObject.AssignManager(this, poolTransform);
                pooledObject.OnAllocation();

                poolList.Add(pooledObject);

                pooledObject.Reserve(parent, position, rotation);

                ActivateObject(pooledObject, objectId, owner);

                // Expanded copies join the LOD list just as initial pool copies do; fresh
                // non-pooled instances never do.
                if (pooledObject.isLodActive == true)
                {
                    lodObjects.Add(pooledObject);
                }

                return pooledObject;
            }

            KKNetObject newObject				= Instantiate(template);
            newObject.AssignManager(this, null);

            ActivateObject(newObject, objectId, owner);
            return newObject;
        }
        /// <summary>
        /// Id and owner are assigned even for IGNORED objects, but only other types are added to
        /// the registry, where Dictionary.Add throws if the id is already present.
        /// </summary>
        private void ActivateObject (KKNetObject nObject, ushort objectId, KKOwner owner)
        {
            nObject.AssignId(objectId);
            nObject.AssignOwner(owner);

            if (nObject.ObjectType == NET_OBJECT_TYPE.IGNORED)
            {
                return;
            }

            objects.Add(objectId, nObject);
        }
        #endregion

        #region REMOVAL
        /// <summary>
        /// The object is always queued; removeFromActiveList only decides whether MarkForRemoval is
        /// called first, and only when the id is still registered. The registry entry itself is
        /// removed later by CleanUp.
        /// </summary>
        public void RemoveObject (KKNetObject objectToRemove, bool removeFromActiveList = false)
        {
            ushort objectId						= objectToRemove.ObjectId;
            if (removeFromActiveList == true && objects.ContainsKey(objectId) == true)
            {
                objectToRemove.MarkForRemoval();
            }
            objectsToBeRemoved.Add(objectToRemove);
        }
        /// <summary>
        /// Applies the queued removals: it drops each id from the registry, returns poolable
        /// objects to their pool through OnRelease, and deallocates and destroys the rest.
        /// </summary>
        public void CleanUp ()
        {
            int count							= objectsToBeRemoved.Count;
            for (int i = 0; i < count; i++)
            {
                KKNetObject nObject				= objectsToBeRemoved[i];
                // Queued entries whose GameObject was already destroyed compare equal to null in
                // Unity and are skipped with a warning.
                if (nObject == null)
                {
                    Verbose.UWarning("null object in object CleanUp");
                    continue;
                }
                if (objects.ContainsKey(nObject.ObjectId) == true)
                {
                    objects.Remove(nObject.ObjectId);
                }

                if (nObject.IsPoolable == true)
                {
                    nObject.OnRelease();
                }
                else
                {
                    nObject.OnDeallocation();
                    Destroy(nObject.gameObject);
                }
            }

            objectsToBeRemoved.Clear();
        }
        #endregion

        #region RELEASE
        /// <summary>
        /// Empties the session without destroying pools. Queued removals run first, then every
        /// registered object is released or destroyed, and the registry is cleared.
        /// </summary>
        public void Release ()
        {
            CleanUp();

            List<KKNetObject> objs				= new List<KKNetObject>(objects.Values);
            int count							= objs.Count;

            for (int i = 0; i < count; i++)
            {
                KKNetObject nObject				= objs[i];
                if (nObject.IsPoolable == true)
                {
                    nObject.OnRelease();
                }
                else
                {
                    nObject.OnDeallocation();
                    Destroy(nObject.gameObject);
                }
            }

            objects.Clear();

            /// Zero-allocation enumerator for dictionary.
            Dictionary<string, List<KKNetObject>>.Enumerator pEn = pool.GetEnumerator();
            /// Enum var to a KeyValuePair.
            KeyValuePair<string, List<KKNetObject>> pCur;
            // A second pass over the pools releases copies still reserved but never registered,
            // such as IGNORED objects taken through AllocateNonNetworkPoolObject.
            while (pEn.MoveNext() == true)
            {
                pCur							= pEn.Current;
                List<KKNetObject> rList			= pCur.Value;
                count 							= rList.Count;
                for (int i = 0; i < count; i++)
                {
                    KKNetObject pooledObject	= rList[i];
                    if (pooledObject.IsReserved == false) continue;
                    pooledObject.OnRelease();
                }
            }
        }
        /// <summary>
        /// Destroys every pooled copy and the pool root, and clears both the pools and the
        /// registry; it calls OnDeallocation only for copies that are still reserved. It does
        /// nothing when no root exists.
        /// </summary>
        private void ClearPool ()
        {
            if (poolRootTransform == null)
            {
                return;
            }

            /// Zero-allocation enumerator for dictionary.
            Dictionary<string, List<KKNetObject>>.Enumerator pEn = pool.GetEnumerator();
            /// Enum var to a KeyValuePair.
            KeyValuePair<string, List<KKNetObject>> pCur;
            while (pEn.MoveNext() == true)
            {
                pCur							= pEn.Current;
                List<KKNetObject> rList			= pCur.Value;
                int count						= rList.Count;
                for (int i = 0; i < count; i++)
                {
                    KKNetObject pooledObject	= rList[i];
                    if (pooledObject.IsReserved == true)
                    {
                        pooledObject.OnDeallocation();
                    }
                    Destroy(pooledObject.gameObject);
                }

                pCur.Value.Clear();
            }

            pool.Clear();
            objects.Clear();

            Destroy(poolRootTransform.gameObject);
            poolRootTransform				= null;
        }
        #endregion

        #region POOL
        private void CreatePool ()
        {
            // Pools are built once; a second Init with the root already present keeps the existing
            // pools.
            if (poolRootTransform != null)
            {
                return;
            }
            ClearPool();

            GameObject poolRootObj				= new GameObject("POOL ROOT");
            poolRootTransform					= poolRootObj.transform;

            poolRootTransform.SetParent(transform);
            // The root sits 40000 units below the manager and is deactivated, so every vacant
            // pooled copy under it is inactive in the hierarchy and far out of view.
            poolRootTransform.localPosition	= new Vector3(0.0f, transform.position.y - 40000.0f, 0.0f);

            poolRootTransform.gameObject.SetActive(false);

            int count							= objectsTemplates.Count;
            for (int i = 0; i < count; i++)
            {
                if (objectsTemplates[i].IsPoolable == false)
                {
                    continue;
                }
                CreatePoolForObject(objectsTemplates[i]);
            }
        }
        /// <summary>
        /// Builds one pool container named "P_" plus the tag under the pool root and fills it with
        /// InitialCopiesCount copies. It refuses null or non-poolable objects, objects without a
        /// tag, a missing root, and tags that already have a pool.
        /// </summary>
        private void CreatePoolForObject (KKNetObject poolableObject)
        {
            if (poolableObject == null)
            {
                Verbose.UError("[KKNetObjectManager] CreatePoolForObject(null) - passed null object");
                return;
            }
            if (poolRootTransform == null)
            {
                Verbose.UError("[KKNetObjectManager] CreatePoolForObject(" + poolableObject.AssetId + ") - root pool is not allocated!");
                return;
            }
            if (poolableObject.IsPoolable == false)
            {
                Verbose.UWarning("[KKNetObjectManager] CreatePoolForObject(" + poolableObject.AssetId + ") object is not poolable!");
                return;
            }
            string nameTag						= poolableObject.ObjectTag;
            if (string.IsNullOrEmpty(nameTag) == true)
            {
                Verbose.UWarning("[KKNetObjectManager] CreatePoolForObject(" + poolableObject.AssetId + ") - object has null tag name");
                return;
            }

            if (pool.ContainsKey(nameTag) == true)
            {
                Verbose.UWarning("[KKNetObjectManager] CreatePoolForObject(" + poolableObject.AssetId + ") - pool already exists!");
                return;
            }

            int initialCopiesCount				= poolableObject.InitialCopiesCount;
            int maximumCopiesCount				= poolableObject.MaximumCopiesCount;
            // MaximumCopiesCount only sets the list's starting capacity here.
            List<KKNetObject> pObjList			= new List<KKNetObject>(maximumCopiesCount);

            Transform poolObjTransform			= transform.Find("P_" + nameTag);
            if (poolObjTransform != null)
            {
                Verbose.ULog("[KKNetObjectManager] CreatePoolForObject(" + poolableObject.AssetId + ") - pool transform exists for some reason...");
                Destroy(poolObjTransform.gameObject);
            }
            GameObject poolObjTransformRoot		= new GameObject("P_" + nameTag);
            poolObjTransform					= poolObjTransformRoot.transform;
            poolObjTransform.SetParent(poolRootTransform);
            poolObjTransform.localPosition		= Vector3.zero;

            for (int i = 0; i < initialCopiesCount; i++)
            {
                // Copies are instantiated under the inactive container, so they start inactive,
                // and OnAllocation runs once for each copy at creation.
                KKNetObject pooledObject		= Instantiate(poolableObject, poolObjTransform);
                pooledObject.name				= nameTag + "_" + i;

                pooledObject.AssignManager(this, poolObjTransform);
                pooledObject.OnAllocation();

                pObjList.Add(pooledObject);

                if (pooledObject.isLodActive == true)
                {
                    lodObjects.Add(pooledObject);
                }
            }

            pool.Add(nameTag, pObjList);
        }
        #endregion

        #region PACKING
        /// <summary>
        /// Packs all objects to memory (must only be used on init)
        /// </summary>
        public int PackAllObjects (MemoryWorker worker)
        {
            int packed							= 0;

            // The count is written as a ushort before the records, so the registry must hold at
            // most 65535 entries for the count to match what follows.
            worker.Write((ushort)objects.Count);

            foreach (KeyValuePair<ushort, KKNetObject> n in objects)
            {
                n.Value.FullPack(worker);
                packed++;
            }

            return packed;
        }
        public int PackDynamicObjects (MemoryWorker worker)
        {
            ushort packed						= 0;

            // Reserves two bytes for the count, writes the DYNAMIC objects, then seeks back to
            // fill in the ushort count and returns to the end. For example, 3 dynamic objects
            // written from seek 10 leave the value 3 at bytes 10 to 11, followed by their records.
            int seekBefore						= worker.Seek;
            worker.ForwardSeekBy(2);

            foreach (KeyValuePair<ushort, KKNetObject> n in objects)
            {
                KKNetObject nObj				= n.Value;
                if (nObj.ObjectType != NET_OBJECT_TYPE.DYNAMIC)
                {
                    continue;
                }

                nObj.Pack(worker);
                packed++;
            }
            int seekNow							= worker.Seek;

            worker.SetSeek(seekBefore);
            worker.Write(packed);
            worker.SetSeek(seekNow);

            return packed;
        }
        #endregion

        #region UNPACKING
        /// <summary>
        /// Unpacks all objects - this will also allocate new objects.
        /// </summary>
        public void UnpackAllObjects (MemoryWorker worker, Transform dynamicTransform, Transform staticTransform)
        {
            // Each record is read as asset id, object id, int32 owner id, a position and a Euler
            // rotation, and it must match the layout FullPack writes. An owner id of int.MinValue
            // means no owner.
            ushort objectsCount					= worker.ReadUInt16();
            for (int i = 0; i < objectsCount; i++)
            {
                ushort assetId					= worker.ReadUInt16();
                ushort objectId					= worker.ReadUInt16();

                int ownerId						= worker.ReadInt32();

                Vector3 position				= worker.ReadVec3();
                Quaternion rotation				= Quaternion.Euler(worker.ReadVec3());

                KKOwner owner					= null;
                if (ownerId != int.MinValue)
                {
                    // Needs SetOwnerManager to have been called; an unknown owner id only logs a
                    // warning and the object is allocated without an owner.
                    owner						= ownerManager.GetOwnerById(ownerId);
                    if (owner == null)
                    {
                        Verbose.UWarning("Failed to find owner #" + ownerId + " for asset: " + assetId);
                    }
                }

                // Everything is allocated under dynamicTransform first, and STATIC objects are
                // then moved under staticTransform.
                KKNetObject pObject				= AllocateObjectWithData(dynamicTransform, assetId, objectId, position, rotation, owner);
                if (pObject != null && pObject.ObjectType == NET_OBJECT_TYPE.STATIC)
                {
                    pObject.transform.SetParent(staticTransform);
                }
            }
        }
        /// <summary>
        /// Unpacks dynamic objects delivered by the server.
        /// </summary>
        public void UnpackDynamicObjects (MemoryWorker worker)
        {
            // Each record is read in full even when its id is unknown here, so the reader stays
            // aligned with the next record. Unknown ids are skipped and are not allocated.
            ushort objectsCount					= worker.ReadUInt16();

            for (int i = 0; i < objectsCount; i++)
            {
                ushort objectId					= worker.ReadUInt16();

                Vector3 position				= worker.ReadVec3();
                Vector3 addRot					= worker.ReadVec3();

                if (objects.ContainsKey(objectId) == true)
                {
                    KKNetObject nObject			= objects[objectId];

                    nObject.UpdateTransform(position, Quaternion.Euler(addRot));
                }
            }
        }
        #endregion

        #region OBJECT CHECK
        /// <summary>
        /// Writes the registry size as a ushort, followed by each registered id; CheckObjects on
        /// the receiving side reads this same layout.
        /// </summary>
        public void CompileObjectCheckEvent (KKNetEvent vacantEvent)
        {
            int count							= objects.Count;
            vacantEvent.Add((ushort)count);

            List<KKNetObject> objs				= new List<KKNetObject>(objects.Values);
            for (int i = count - 1; i >= 0; i--)
            {
                vacantEvent.Add(objs[i].ObjectId);
            }
        }
        /// <summary>
        /// Compares the local registry with the id list sent by the other side. Each local object
        /// missing from the list has its desyncWarn raised, and when it passes 2 (the third miss,
        /// counting from zero) the object is queued for removal.
        /// </summary>
        public void CheckObjects (MemoryWorker worker)
        {
            int count							= worker.ReadUInt16();
            List<ushort> serverObjects			= new List<ushort>(count);

            for (int i = 0; i < count; i++)
            {
                serverObjects.Add(worker.ReadUInt16());
            }

            foreach (KeyValuePair<ushort, KKNetObject> n in objects)
            {
                // IndexOf is a linear search, so each check costs local count times received count
                // comparisons.
                if (serverObjects.IndexOf(n.Key) == -1)
                {
                    n.Value.desyncWarn++;
                    if (n.Value.desyncWarn > 2)
                    {
                        Verbose.UHint("desync for object " + n.Value.ObjectId + " | " + n.Value.name);
                        // RemoveObject only queues the object and calls MarkForRemoval, so the
                        // registry is not changed during this foreach; the removal happens at the
                        // next CleanUp.
                        RemoveObject(n.Value, true);
                    }
                }
            }

            serverObjects.Clear();
            serverObjects						= null;
        }
        #endregion

        #region SORTING
        /// <summary>
        /// Runs sortAction on each registered object and logs any exception it throws without
        /// stopping. The action must not add to or remove from the registry, because MoveNext on
        /// the live enumerator throws once it changes.
        /// </summary>
        public void ApplySortingForActiveObjects (Action<KKNetObject> sortAction)
        {
            Dictionary<ushort, KKNetObject>.Enumerator objEn					= objects.GetEnumerator();
            while (objEn.MoveNext() == true)
            {
                try
                {
                    sortAction.Invoke(objEn.Current.Value);
                }
                catch (Exception ex)
                {
                    Verbose.UWarning("[SORT ACTION] " + ex);
                }
            }
        }
        #endregion

        #region EXTERNAL INTERFACING METHODS (USED BY THE USERS)
        #region GETTERS
        public List<KKNetObject> ObjectsTemplates
        {
            get
            {
                return objectsTemplates;
            }
        }
        public KKOwnerManager OwnerManager
        {
            get
            {
                return ownerManager;
            }
        }
        #endregion
        #endregion

        #region LOD SYSTEM
        [NonSerialized] private Coroutine lodCoroutine		= null;
        [NonSerialized] private Transform camTransform		= null;

        [SerializeField]
        [Range(0.1f, 2.0f)]
        private float lodCheckTime							= 1.0f;

        [NonSerialized] private readonly List<KKNetObject> lodObjects = new List<KKNetObject>(1000);
        /// <summary>
        /// The LOD loop only starts if a main camera exists at Init, and it keeps that camera's
        /// transform. It replaces the inspector value of lodCheckTime with 0.15 seconds and
        /// restarts any running loop.
        /// </summary>
        private void StartLodCoroutine ()
        {
            if (Camera.main == null)
            {
                return;
            }
            camTransform							= Camera.main.transform;
            lodCheckTime							= 0.15f;

            if (lodCoroutine != null)
            {
                StopCoroutine(lodCoroutine);
            }

            lodCoroutine							= StartCoroutine(LodCheck());
        }
        /// <summary>
        /// Waits one frame, then calls LODTick with the camera on each reserved LOD object, going
        /// from the end of the list, every lodCheckTime seconds of real time, so time scale does
        /// not slow it.
        /// </summary>
        private IEnumerator LodCheck ()
        {
            yield return null;
            while (true)
            {
                int lObjs							= lodObjects.Count;
                for (int i = lObjs - 1; i >= 0; i--)
                {
                    if (lodObjects[i].IsReserved == false) continue;
                    lodObjects[i].LODTick(camTransform);
                }

                yield return new WaitForSecondsRealtime(lodCheckTime);
            }
        }
        #endregion
    }
    #region UNION TYPES
    /// <summary>
    /// Explicit layout places the 12 bytes of a Vector3 over twelve byte fields, four per
    /// component, in the machine's own byte order, so a vector can be read or written byte by byte.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct UNI_Vector3
    {
        [FieldOffset(0)]
        public Vector3	value;

        [FieldOffset(0)]
        public byte		x0;
        [FieldOffset(1)]
        public byte		x1;
        [FieldOffset(2)]
        public byte		x2;
        [FieldOffset(3)]
        public byte		x3;

        [FieldOffset(4)]
        public byte		y0;
        [FieldOffset(5)]
        public byte		y1;
        [FieldOffset(6)]
        public byte		y2;
        [FieldOffset(7)]
        public byte		y3;

        [FieldOffset(8)]
        public byte		z0;
        [FieldOffset(9)]
        public byte		z1;
        [FieldOffset(10)]
        public byte		z2;
        [FieldOffset(11)]
        public byte		z3;
    }
    /// <summary>
    /// Same overlay for a Vector2: eight bytes, four for each component.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct UNI_Vector2
    {
        [FieldOffset(0)]
        public Vector2	value;

        [FieldOffset(0)]
        public byte		x0;
        [FieldOffset(1)]
        public byte		x1;
        [FieldOffset(2)]
        public byte		x2;
        [FieldOffset(3)]
        public byte		x3;

        [FieldOffset(4)]
        public byte		y0;
        [FieldOffset(5)]
        public byte		y1;
        [FieldOffset(6)]
        public byte		y2;
        [FieldOffset(7)]
        public byte		y3;
    }
    #endregion
}
