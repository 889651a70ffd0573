using System;
using UnityEngine;

using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;

namespace DRAVOLIN.Networking
{
	/// <summary>
	/// Inheriting this class, networked objects can be spawned and handled over the network.
	/// </summary>
	public class KKNetObject : MonoBehaviour
	{
		/// <summary>
		/// IGNORED by default until set in the inspector.
		/// </summary>
		[SerializeField]				protected NET_OBJECT_TYPE	objectType	= NET_OBJECT_TYPE.IGNORED;
		[SerializeField]				protected ushort			assetId		= 0;
		[NonSerialized]					protected KKOwner			owner		= null;

		[SerializeField]				protected ushort			objectId	= 0;
		[SerializeField]				protected bool				isExpandable= false;

		[NonSerialized]					protected bool				isReserved	= false;
		[NonSerialized]					protected bool				isMarkedForRemoval = false;

		#region LOD
		[SerializeField]				protected bool lodActive = false;
		[SerializeField]				protected bool lodIgnoresViewingFrustum = false;
		[SerializeField]				protected KKLODStruct[] lodStructs;
		[NonSerialized]					private   KKNetObjectManager manager = null;
		[NonSerialized]					private Transform poolTransform = null;
		[NonSerialized]					protected bool isLodTickActive = true;

		/// <summary>
		/// Half-angles in radians, up to about pi/2. The default of 0.3 is about 17 degrees each
		/// side of forward.
		/// </summary>
		[SerializeField, Range(0f, 1.57f)]
		protected float horCulling = 0.3f;
		[SerializeField, Range(0f, 1.57f)]
		protected float verCulling = 0.3f;
		#endregion

		[NonSerialized]					public int		desyncWarn = 0;

		[Space(5)]
		[Header("### POOL RELATED SETTINGS ###")]
		[SerializeField]				protected bool			isPoolable					= true;
		[SerializeField]				protected string		objectTag					= string.Empty;
		[SerializeField, Range(   1,  100)]	protected int		initialCopiesCount			= 1;
		[SerializeField, Range(  10, 1000)]	protected int		maximumCopiesCount			= 10;

		#region LOD VARIABLES
		[NonSerialized]					protected bool		isCulled						= false;
		/// <summary>
		/// -1 means no LOD level is currently shown.
		/// </summary>
		[NonSerialized]					protected int		currentLodLevel					= -1;
		#endregion

		#region READ ONLY
		public NET_OBJECT_TYPE ObjectType { get { return this.objectType; } }
		public ushort AssetId { get { return this.assetId; } }
		/// <summary>
		/// int.MinValue stands for no owner and is what FullPack writes in that case.
		/// </summary>
		public int OwnerID { get { if (owner != null) return this.owner.Id; else return int.MinValue; } }
		public KKOwner Owner { get { return this.owner; } }
		public ushort ObjectId { get { return this.objectId; } }

		public bool IsPoolable { get { return this.isPoolable; } }
		public string ObjectTag { get { return this.objectTag; } }
		public bool IsExpandable { get { return this.isExpandable; } }
		public int InitialCopiesCount { get { return this.initialCopiesCount; } }
		public int MaximumCopiesCount { get { return this.maximumCopiesCount; } }

		public bool IsReserved { get { return this.isReserved; } }
		public bool IsMarkedForRemoval { get { return this.isMarkedForRemoval; } }

		public bool isLodActive { get { return this.lodActive; } }
		public bool LodIgnoresViewingFrustum { get { return this.lodIgnoresViewingFrustum; } }
		public KKNetObjectManager Manager { get { return this.manager; } }
		#endregion

		public virtual void UpdateTransform(Vector3 newPosition, Quaternion newRotation)
		{
			this.transform.localPosition = newPosition;
			this.transform.rotation = newRotation;
		}

		/// <summary>
		/// Will be called by the object manager.
		/// </summary>
		public virtual void OnAllocation()
		{
			this.isReserved = false;
			this.isMarkedForRemoval = false;
			// Pooled objects stay inactive until OnReserve.
			this.gameObject.SetActive(false);

			#region LOD
			if (lodActive)
			{
				// lodStructs must be non-null when lodActive is set. levels is cached here.
				levels = lodStructs.Length;
				currentLodLevel = -1;

				// lodAction is assigned only here, so LODTick needs lodActive and a prior
				// OnAllocation.
				if (lodIgnoresViewingFrustum)
					lodAction = LODDistanceBased;
				else
					lodAction = LODFrustumDistanceBased;
			}
			#endregion
		}

		/// <summary>
		/// Will be called by the object manager.
		/// </summary>
		public virtual void OnReserve(Transform parent, Vector3 position, Quaternion rotation)
		{
			this.desyncWarn			= 0;
			this.isReserved			= true;
			this.isMarkedForRemoval = false;

			this.transform.SetParent(parent);
			this.transform.localPosition	= position;
			this.transform.rotation			= rotation;
			this.transform.localScale		= Vector3.one;

			this.gameObject.SetActive(true);
		}

		/// <summary>
		/// Will be called by the object manager.
		/// </summary>
		public virtual void OnRelease()
		{
			this.transform.gameObject.SetActive(false);

			this.transform.SetParent(this.poolTransform);
			this.transform.localPosition	= Vector3.zero;
			this.transform.localRotation	= Quaternion.identity;
			this.transform.localScale		= Vector3.one;

			// owner, id and isReserved are cleared one second later. Until then TryReserve refuses
			// this object.
			Invoke("DelayRelease", 1f);
		}

		private void DelayRelease()
		{
			this.owner = null;
			this.objectId = 0;
			this.isReserved = false;
		}

		/// <summary>
		/// Will be called by the object manager.
		/// </summary>
		public virtual void OnDeallocation()
		{ }

		/// <summary>
		/// Try reserve this object.
		/// </summary>
		/// <returns>FALSE if the object is already reserved.</returns>
		public bool TryReserve(out KKNetObject self, Transform parent, Vector3 position, Quaternion rotation)
		{
			self = null;
			if (this.isReserved)
				return false;

			// Set before OnReserve so overrides already see the object as reserved.
			this.isReserved = true;
			OnReserve(parent, position, rotation);
			self = this;
			return true;
		}

		/// <summary>
		/// Reserves this object.
		/// </summary>
		public void Reserve(Transform parent, Vector3 position, Quaternion rotation)
		{
			this.isReserved = true;
			OnReserve(parent, position, rotation);
		}

		/// <summary>
		/// Assigns the manager of this network object instance.
		/// </summary>
		public void AssignManager(KKNetObjectManager manager, Transform originTransform)
		{
			this.manager = manager;
			this.poolTransform = originTransform;
		}

		/// <summary>
		/// Assigns the system's id for this net object.
		/// </summary>
		public void AssignId(ushort newObjectId)
		{
			this.objectId = newObjectId;
		}

		/// <summary>
		/// Assigns a system owner for this net object.<br/>
		/// Objects MUST have an owner.
		/// </summary>
		public void AssignOwner(KKOwner newOwner)
		{
			this.owner = newOwner;
			if (this.owner != null)
				this.owner.AssignObject(this, true);
		}

		/// <summary>
		/// Marks this object for removal.<br/>
		/// Object will be removed on next network update.
		/// </summary>
		public void MarkForRemoval()
		{
			this.isMarkedForRemoval = true;
			this.desyncWarn = 0;
		}

		/// <summary>
		/// Forcefully removes the network object.
		/// </summary>
		public void Remove(bool removeFromActiveList = true)
		{
			// Requires AssignManager to have been called first.
			this.manager.RemoveObject(this, removeFromActiveList);
		}

		/// <summary>
		/// Handle the object's internal routine here.
		/// </summary>
		public virtual void Tick()
		{ }

		/// <summary>
		/// This method will be called to generate the communication object to transfer network object informations to remote clients.
		/// </summary>
		public virtual void FullPack(MemoryWorker worker)
		{
			// The field order must match the reader: asset id, object id, owner id, position,
			// euler rotation.
			worker.Write(this.assetId);
			worker.Write(this.objectId);
			worker.Write(OwnerID);
			worker.WriteVec3(this.transform.localPosition);
			worker.WriteVec3(this.transform.localRotation.eulerAngles);
		}

		/// <summary>
		/// This method will be called to generate the communication object to transfer network object updates to remote clients.
		/// </summary>
		public virtual void Pack(MemoryWorker worker)
		{
			// The update form leaves out the asset id and owner, unlike FullPack.
			worker.Write(this.objectId);
			worker.WriteVec3(this.transform.localPosition);
			worker.WriteVec3(this.transform.localRotation.eulerAngles);
		}

		/// <summary>
		/// System tick LOD function.
		/// </summary>
		public void LODTick(Transform camTran)
		{
			if (isLodTickActive) lodAction.Invoke(camTran);
		}

		/// <summary>
		/// Shows LOD Level 0
		/// </summary>
		public void ShowLevel0Lod()
		{
			LODHideAll();
			OnUnCulled();
			currentLodLevel = 0;
			// Requires at least one entry in lodStructs.
			lodStructs[0].gObject.SetActive(true);
		}

		#region PRIVATE LOD
		[NonSerialized] private int levels;
		[NonSerialized] private Action<Transform> lodAction;

		private void LODFrustumDistanceBased(Transform camTran)
		{
			Vector3 thisPosition = this.transform.position;
			Vector3 cameraPosition = camTran.position;
			// This is the plain distance, compared directly to each level's
			// distance. The first level with a larger distance wins, so levels should be ordered
			// nearest first.
			float distance = Vector3.Distance(thisPosition, cameraPosition);

			isCulled = true;

			Vector3 dirToTarget = thisPosition - cameraPosition;
			float forwardDot = Vector3.Dot(dirToTarget, camTran.forward);

			// Objects behind the camera are hidden without an angle test.
			if (forwardDot < 0)
			{
				LODHideAll();
				return;
			}

			float horDot = Vector3.Dot(dirToTarget, camTran.right);
			// The angle off forward in radians, compared against horCulling and verCulling.
			float horAngle = Mathf.Atan2(horDot, forwardDot);

			float verDot = Vector3.Dot(dirToTarget, camTran.up);
			float verAngle = Mathf.Atan2(verDot, forwardDot);

			if (horAngle >= -horCulling && horAngle <= horCulling &&
				verAngle >= -verCulling && verAngle <= verCulling)
			{
				for (int iLoop = 0; iLoop < levels; iLoop++)
				{
					if (distance < lodStructs[iLoop].distance)
					{
						if (currentLodLevel != iLoop)
						{
							if (currentLodLevel == -1)
								OnUnCulled();
							else
								lodStructs[currentLodLevel].gObject.SetActive(false);
							
							currentLodLevel = iLoop;
							lodStructs[iLoop].gObject.SetActive(true);
						}

						isCulled = false;
						break;
					}
					else lodStructs[iLoop].gObject.SetActive(false);
				}

				// Beyond every level's distance, OnCulled fires only if a level had been shown, and
				// the level is cleared so a return shows it again.
				if (currentLodLevel != -1 && isCulled)
					LODHideAll();
			}
			else LODHideAll();
		}

		private void LODDistanceBased(Transform camTran)
		{
			Vector3 thisPosition = this.transform.position;
			Vector3 cameraPosition = camTran.position;
			float distance = Vector3.Distance(thisPosition, cameraPosition);

			isCulled = true;

			for (int iLoop = 0; iLoop < levels; iLoop++)
			{
				if (distance < lodStructs[iLoop].distance)
				{
					if (currentLodLevel != iLoop)
					{
						if (currentLodLevel == -1)
							OnUnCulled();
						else
							lodStructs[currentLodLevel].gObject.SetActive(false);
						
						currentLodLevel = iLoop;
						lodStructs[iLoop].gObject.SetActive(true);
					}

					isCulled = false;
					break;
				}
				else lodStructs[iLoop].gObject.SetActive(false);
			}

			if (currentLodLevel != -1 && isCulled)
				LODHideAll();
		}

		protected virtual void OnUnCulled()
		{ }

		protected virtual void OnCulled()
		{ }

		private void LODHideAll()
		{
			// OnCulled fires only when something was visible, so repeated calls don't repeat it.
			if (currentLodLevel != -1)
				OnCulled();

			currentLodLevel = -1;

			for (int iLoop = 0; iLoop < levels; iLoop++)
				lodStructs[iLoop].gObject.SetActive(false);
		}
		#endregion
	}
}
