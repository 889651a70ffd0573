/*
 * Per-player record holding identity, match stats and per-level analytics, with a dirty flag that
 * drives incremental stat sync. An owner is either built locally or read back from a MemoryWorker
 * in the exact order Pack writes it, and neither constructor registers it with the manager.
 * Per-level collections are indexed by the current level and have entries for levels 0 to 5.
 * CompileReport turns them into a JSON object whose values are all strings.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

using DRAVOLIN.Reporter;
using DRAVOLIN.Memory;

namespace DRAVOLIN.Networking {
	/// <summary>
	/// Will contain stats of a player
	/// </summary>
	public class KKOwner {
		#region Structure Vars
		protected readonly KKOwnerManager manager;
		protected readonly int			id;

		protected		bool			isAi;	// not readonly, used to assign an owner to Ai team
		protected readonly string		name;

		protected		ushort			level		=0;
		protected		uint			experience	=0;
		protected		uint			score		=0;
		protected		uint			kills		=0;
		protected		uint			deaths		=0;

		[NonSerialized]
		protected KKNetObject			mainObject;
		#endregion

		#region Stats Vars
		/// <summary>
		/// Set by score, experience and kill changes, and cleared only by PackUpdatedStats.
		/// </summary>
		[NonSerialized]
		bool isStatsDirty = false;
		#endregion

		#region Analytics Vars
		[NonSerialized]
		private float				 startTime;

		/// <summary>
		/// Index 0 holds the join timestamp; indices 1 to 5 hold how long each level took to reach
		/// from the previous one, filled by SetLevelTime.
		/// </summary>
		[NonSerialized]
		private List<float>			 stLevelTime			= new List<float> { 0f, 0f,0f,0f,0f,0f,};
		/// <summary>
		/// Filled lazily per level by AddPosition, unlike the gyro and pickup tables, whose keys 0
		/// to 5 are preset; the constructor argument is only an initial capacity.
		/// </summary>
		[NonSerialized]
		private Dictionary<int, List<UnityEngine.Vector3>>	stPositions			= new Dictionary<int, List<UnityEngine.Vector3>>(30);
		[NonSerialized]
		private Dictionary<int, List<UnityEngine.Vector2>>	stGyro				= new Dictionary<int, List<UnityEngine.Vector2>>(3) 
		{
			{0, new List<Vector2>() },
			{1, new List<Vector2>() },
			{2, new List<Vector2>() },
			{3, new List<Vector2>() },
			{4, new List<Vector2>() },
			{5, new List<Vector2>() },
		};

		/// <summary>
		/// For each level, three counters indexed by the pickup type id passed to AddPickUp;
		/// pickUpTypeB has the same shape.
		/// </summary>
		[NonSerialized]
		private Dictionary<int, int[]>		 pickUpTypeA		= new Dictionary<int, int[]>(3) 
		{
			{0, new int[3] },
			{1, new int[3] },
			{2, new int[3] },
			{3, new int[3] },
			{4, new int[3] },
			{5, new int[3] },
		};

		[NonSerialized]
		private Dictionary<int, int[]>		 pickUpTypeB		= new Dictionary<int, int[]>(3) 
		{
			{0, new int[3] },
			{1, new int[3] },
			{2, new int[3] },
			{3, new int[3] },
			{4, new int[3] },
			{5, new int[3] },
		};

		[NonSerialized]
		private List<int>		killsPerLevel = new List<int> { 0 , 0 , 0 , 0 , 0 , 0, };
		[NonSerialized]
		private List<int>		shotsPerLevel = new List<int> { 0, 0, 0, 0, 0, 0, };
		[NonSerialized]
		private List<int>		missPerLevel = new List<int> { 0, 0, 0, 0, 0, 0, };
		#endregion

		#region Constructors
		/// <summary>
		/// Will automatically add the created Owner into the Game Manager list
		/// If you mannualy create an Owner outside the Game Manager, you will need to add it manually
		/// </summary>
		public KKOwner(KKOwnerManager manager , int ownerId , string ownerName) {
			id				= ownerId;
			name			= ownerName;
			this.manager	= manager;
			SetJoinTime();
			OnOwnerCreate();
		}

		/// <summary>
		/// Creates the owner based of a PartialPackFromServer
		/// </summary>
		public KKOwner(KKOwnerManager manager , MemoryWorker worker) {
			// Field order must match Pack(MemoryWorker): id, level, experience, score, kills,
			// deaths, AI byte, name.
			int			tID				= worker.ReadInt32();
			ushort		tLevel			= worker.ReadUInt16();
			uint		tExperience		= worker.ReadUInt32();
			uint		tScore			= worker.ReadUInt32();
			uint		tKills			= worker.ReadUInt32();
			uint		tDeaths			= worker.ReadUInt32();
			bool		tIsAi			= worker.ReadByte() == 1;
			string		tName			= worker.ReadString();

			id				= tID;
			name			= tName;
			this.manager	= manager;
			SetJoinTime();
			// OnOwnerCreate runs before SetData and the AI flag are applied, so an override sees
			// zeroed stats and isAi false.
			OnOwnerCreate();
			SetData(tLevel , tExperience , tScore , tKills , tDeaths);
			isAi			= tIsAi;

		}

		/// <summary>
		/// Call this function to mark the current instance as an Ai owner
		/// </summary>
		public virtual void SetAsAiOwner() {
			isAi			= true;
		}
		#endregion
	
		#region Analytics Functions
		void SetJoinTime() {
			// Stamps the join time and clears the per-level durations, so level 1 timing starts
			// from joining.
			startTime		= UnityEngine.Time.realtimeSinceStartup;
			stLevelTime [0]	= startTime;
			stLevelTime [1] = 0.0f;
			stLevelTime[2] = 0.0f;
			stLevelTime[3] = 0.0f;
			stLevelTime[4] = 0.0f;
			stLevelTime[5] = 0.0f;
		}

		/// <summary>
		/// Called after LevelUp has incremented level. Joining at 10 s and leveling at 40 s stores
		/// 30 in slot 1; leveling again at 100 s sums 10 + 30 = 40 and stores 60 in slot 2.
		/// Reaching level 6 indexes past the list, and the exception is caught and logged.
		/// </summary>
		void SetLevelTime() {
			try {
				// The previous level was reached at the join time plus the durations of the
				// levels before it.
				float prev		= stLevelTime [0];
				for (int i = 1; i < level; i++)
					prev		+= stLevelTime [i];
				stLevelTime [level] = UnityEngine.Time.realtimeSinceStartup - prev;
			} catch (Exception ex) {
				Verbose.ULog ("[Analytics] SetLevelTime: level <" + level + "> " + ex);
			}
		}

		public void AddPosition (UnityEngine.Vector3 pos) {
			
			List<UnityEngine.Vector3> tPosList;
			if (stPositions.TryGetValue (level , out tPosList)) {
				tPosList.Add (pos);
			} else {
				var tList = new List<UnityEngine.Vector3> ();
				tList.Add (pos);
				stPositions.Add (level , tList);
			}
		}

		public void AddGyroData (float x , float y) {
			// Indexes the preset keys directly, so a level above 5 throws KeyNotFoundException;
			// AddShot, AddMiss, AddKill and AddPickUp likewise throw past level 5, and AddPickUp
			// also throws for type ids outside 0 to 2.
			stGyro [level].Add (new Vector2 (x, y));
		}

		public void AddShot () {
			shotsPerLevel [level]++;
		}

		public void AddMiss () {
			missPerLevel[level]++;
		}

		public void AddPickUp (int idType , bool isNormal) {
			Dictionary<int,int[]> selected = isNormal ? pickUpTypeA : pickUpTypeB;

			selected[level][idType]++;
		}

		public string CompileReport (string endResult) {
			StringBuilder		sb	= new StringBuilder();
			sb.Append("{");
			sb.Append("\"SID\":\"" + id + "\",");
			sb.Append("\"NAME\":\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",");
			sb.Append("\"ISAI\":\"" + (isAi? 1:0) + "\",");
			// Measured from the join time that SetJoinTime stamps.
			sb.Append("\"PLAY_TIME\":\"" + (UnityEngine.Time.realtimeSinceStartup - startTime) + "\",");
			sb.Append("\"REASON\":\"" + endResult + "\",");

			int		count = 0;
			int		byteCount = 0;
			sb.Append("\"PLAY_TIME_PER_LEVEL\":\"");
			for (int i = 0; i < 6; i++) {
				if (i == 0) {
					// The level 0 slot holds a timestamp, so it is reported as elapsed time since
					// joining; slots 1 to 5 are reported as stored.
					sb.Append((Time.realtimeSinceStartup - stLevelTime[0]) + " ");
				} else {
					sb.Append(stLevelTime[i] + " ");
				}
			}
			sb.Append("\",");
			// Scratch space reused for each level's vectors; at 12 bytes per position it holds
			// 11666 positions per level before indexing past its end.
			Byte[]			buffer	= new Byte[140000];
			sb.Append("\"POSITIONS\":\"");
			UNI_Vector3		v3		= new UNI_Vector3();
			foreach (KeyValuePair<int, List<UnityEngine.Vector3>> pair in stPositions) {
				count		= pair.Value.Count;
				List<UnityEngine.Vector3> lPos = pair.Value;
				for (int i = 0; i < count; i++) {
					v3.value		= lPos[i];
					buffer[byteCount++] = v3.x0;
					buffer[byteCount++] = v3.x1;
					buffer[byteCount++] = v3.x2;
					buffer[byteCount++] = v3.x3;
					buffer[byteCount++] = v3.y0;
					buffer[byteCount++] = v3.y1;
					buffer[byteCount++] = v3.y2;
					buffer[byteCount++] = v3.y3;
					buffer[byteCount++] = v3.z0;
					buffer[byteCount++] = v3.z1;
					buffer[byteCount++] = v3.z2;
					buffer[byteCount++] = v3.z3;
				}
				if (count != 0) {
					// Base64 with padding stripped and the URL-safe alphabet: 12 bytes become 16
					// characters, while one 8-byte gyro sample becomes 12 characters, 11 after its
					// single '=' is removed.
					string		r = Convert.ToBase64String(buffer , 0 , byteCount);
					r = r.Replace ("=", string.Empty).Replace ("/", "_").Replace ("+", "-");

					sb.Append (r);
				}
				// Each level's segment ends with a space even when empty, so segments stay
				// separated; only levels that received positions appear here, while the gyro
				// section always has six.
				sb.Append (" ");
				byteCount = 0;
			}

			sb.Append("\",");

			sb.Append("\"GYROSCOPE\":\"");
			byteCount		= 0;
			UNI_Vector2		v2		= new UNI_Vector2();
			foreach (KeyValuePair<int , List<Vector2>> pair in stGyro) {
				count		= pair.Value.Count;
				List<Vector2> lPos = pair.Value;
				for (int i = 0; i < count; i++) {
					v2.value		= lPos[i];
					buffer[byteCount++] = v2.x0;
					buffer[byteCount++] = v2.x1;
					buffer[byteCount++] = v2.x2;
					buffer[byteCount++] = v2.x3;
					buffer[byteCount++] = v2.y0;
					buffer[byteCount++] = v2.y1;
					buffer[byteCount++] = v2.y2;
					buffer[byteCount++] = v2.y3;
				}
				if (count != 0) {
					string		r = Convert.ToBase64String(buffer , 0 , byteCount);
					r = r.Replace ("=", string.Empty).Replace ("/", "_").Replace ("+", "-");

					sb.Append (r);
				}
				sb.Append (" ");
				byteCount = 0;
			}

			sb.Append("\",");


			sb.Append("\"ENERGY_PICK\":\"");
			foreach (KeyValuePair<int, int[]> pair in pickUpTypeA) {
				var l = pair.Value;
				// Three counts per level, so 18 numbers for the six preset levels.
				sb.Append(string.Empty + l[0] + " " + l[1] + " " + l[2] + " ");
			}
			sb.Append("\",");

			sb.Append("\"ENERGY_DROP_PICK\":\"");
			foreach (KeyValuePair<int, int[]> pair in pickUpTypeB) {
				var l = pair.Value;
				sb.Append(string.Empty + l[0] + " " + l[1] + " " + l[2] + " ");
			}
			sb.Append("\",");

			sb.Append("\"KILLS_PER_LEVEL\":\"");
			for (int i = 0; i < 6; i++) {
				sb.Append(killsPerLevel[i] + " ");
			}
			sb.Append("\",");

			sb.Append("\"SHOTS_PER_LEVEL\":\"");
			for (int i = 0; i < 6; i++) {
				sb.Append(shotsPerLevel[i] + " ");
			}
			sb.Append("\",");
			sb.Append("\"MISS_PER_LEVEL\":\"");
			for (int i = 0; i < 6; i++) {
				sb.Append(missPerLevel[i] + " ");
			}
			sb.Append("\",");

			sb.Append("\"LEVEL\":\"" + level + "\",");
			sb.Append("\"EXP\":\"" + experience + "\",");
			sb.Append("\"SCORE\":\"" + score + "\",");
			sb.Append("\"TOTAL_KILLS\":\"" + kills + "\"");
			sb.Append("}");

			return sb.ToString();
		}
		#endregion

		#region Stats Functions
		/// <summary>
		/// Overwrites stats wholesale without setting the dirty flag or recording level times.
		/// </summary>
		public void SetData (ushort level , uint experience , uint score , uint kills , uint deaths) {
			this.experience		= experience;
			this.score			= score;
			this.level			= level;
			this.kills			= kills;
			this.deaths			= deaths;
		}

		/// <summary>
		/// Takes the same three values PackUpdatedStats sends, leaving level and deaths untouched.
		/// </summary>
		public void SetShortData (uint experience , uint score , uint kills) {
			this.experience		= experience;
			this.score			= score;
			this.kills			= kills;
		}

		public void AddScore(int scoreAppend) {
			// The int is cast to uint, so in an unchecked context a negative value wraps: score 10
			// plus -5 gives 5, but score 3 plus -5 gives 4294967294.
			score			+= (uint) scoreAppend;
			isStatsDirty	= true;
		}

		public void AddExperience(int experienceAppend) {
			experience		+= (uint) experienceAppend;
			isStatsDirty	= true;
		}

		public void SubstractExperience(int value) {
			// Works in int so the result can go below zero before clamping: experience 30 minus 50
			// is -20, stored as 0.
			int current = (int) experience;
			current    -=  value;
			if (current < 0) {
				experience = 0;
			} else {
				experience = (uint) current;
			}
			isStatsDirty = true;
		}

		public void LevelUp() {
			// Does not set the dirty flag, so a level change is not carried by PackUpdatedStats.
			++level;
			SetLevelTime();
		}

		public void AddKill() {
			++kills;
			isStatsDirty = true;

			killsPerLevel[level]++;
		}

		public void PackUpdatedStats(KKNetEvent updStatsEvent) {
			if ( isStatsDirty ) {
				// Appends id as int, then experience, score and kills as uint, and clears the flag
				// so the owner is not resent until the next change.
				updStatsEvent.Add(id);
				updStatsEvent.Add(experience);
				updStatsEvent.Add(score);
				updStatsEvent.Add(kills);
				isStatsDirty = false;
			}
		}

		public bool AreStatsGotModified() {
			return isStatsDirty;
		}
		#endregion
		
		#region Master Client Functions
		/// <summary>
		/// Master Client function only, will pack Owner to be send across
		/// </summary>
		public void Pack(MemoryWorker worker) {
			// Write order is the contract read by the MemoryWorker constructor; changing one side
			// needs the other.
			worker.Write(id);
			worker.Write(level);
			worker.Write(experience);
			worker.Write(score);
			worker.Write(kills);
			worker.Write(deaths);
			worker.Write(isAi? (byte)1 : (byte)0);
			worker.Write(name);
		}


		public void Pack(KKNetEvent packToEvent) {
			// Each value goes through KKNetEvent.Add, whose type table covers int, ushort, uint,
			// byte and string, so these fields must keep their declared types.
			packToEvent.Add(id);
			packToEvent.Add(level);
			packToEvent.Add(experience);
			packToEvent.Add(score);
			packToEvent.Add(kills);
			packToEvent.Add(deaths);
			packToEvent.Add(isAi? (byte)1 : (byte)0);
			packToEvent.Add(name);
		}
		#endregion
		
		#region functions
		/// <summary>
		/// Remove the owner from the manager list and destroy main object
		/// </summary>
		public void Remove(bool removeMainObject) {
			// The callback runs before the manager drops the owner; the main object is removed
			// afterwards only when asked and present.
			OnOwnerRemove();
			manager.RemoveOwner(this);
			
			if (removeMainObject && mainObject != null) {
				mainObject.Remove(true);
			}
		}
		#endregion

		#region Callback Functions
		public virtual void OnOwnerCreate () {
			
		}

		public virtual void OnOwnerRemove () {
			
		}
		#endregion

		#region Main Object Functions
		/// <summary>
		/// Assign a main object to the current owner, If the main object is already set, 
		/// function will replace current main object with the new one. If not, it will ignore the operation.
		/// </summary>
		public void AssignObject(KKNetObject newMainObject, bool withReplacement = true) {
			if (mainObject == newMainObject) {
				Verbose.UWarning("[KKOwner] AssignMainObject(" + mainObject.AssetId + ") Already set as main object!");
				return;
			}

			if (mainObject != null) {
				// With replacement the old object is removed and the new one assigned; without it
				// the old one stays and the new one is ignored.
				if (withReplacement) {
					Verbose.UHint("[KKOwner] " + id + " | Replacing " + mainObject.ObjectId + " with " + newMainObject.ObjectId);
					mainObject.Remove(true);
				} else {
					Verbose.ULog("[Owner " + id +" ] Replacing main object " + mainObject.ObjectId + " with " + newMainObject.ObjectId);
					return;
				}
			}
			mainObject = newMainObject;
		}
		#endregion

		#region Get/Set
		public KKOwnerManager Manager {
			get { return manager; }
		}

		public int Id {
			get { return id; }
		}

		public bool IsAi {
			get { return isAi; }
		}

		public string Name {
			get { return name; }
		}

		public ushort Level {
			get { return level; }
		}

		public uint Experience {
			get { return experience; }
		}

		public uint Score {
			get { return score; }
		}

		public uint Kills {
			get { return kills; }
		}

		public uint Deaths {
			get { return deaths; }
		}

		public KKNetObject MainObject {
			get { return mainObject; }
		}
		#endregion
	}
}
