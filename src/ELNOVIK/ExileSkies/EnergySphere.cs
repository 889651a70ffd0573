/*
 * Networked, pooled pickup data. It holds Inspector values for type, amount, score, grow time and
 * lifetime, plus runtime flags and countdown values, all exposed read-only. This class never
 * assigns the runtime fields, so they read false or zero unless derived code sets them.
 */
namespace ELNOVIK.ExileSkies
{
	using UnityEngine;
	using DRAVOLIN.Networking;

	[System.Serializable]
	[DisallowMultipleComponent]
	public class EnergySphere : KKNetObject
	{
		[System.NonSerialized]
		protected bool isConsumable;
		[System.NonSerialized]
		protected bool hasTimeout;
		[System.NonSerialized]
		protected float remainingLifeTime;
		[System.NonSerialized]
		protected float remainingGrowTime;

		[Space(5), Header("### ENERGY SPHERE SETTINGS")]
		[SerializeField]
		protected ENERGY_SPHERE_TYPE type;
		[SerializeField]
		protected ushort amount;
		[SerializeField]
		protected ushort score;
		/// <summary>
		/// Both durations default to 2 in the Inspector. Their remaining-time counterparts above
		/// start at 0, since nothing here copies these values into them.
		/// </summary>
		[SerializeField]
		protected float growTime = 2f;
		[SerializeField]
		protected float lifeTime = 2f;
		//--------------------------------------------------------------------------
		public bool IsConsumable
		{
			get
			{
				return this.isConsumable;
			}
		}
		//--------------------------------------------------------------------------
		public bool HasTimeout
		{
			get
			{
				return this.hasTimeout;
			}
		}
		//--------------------------------------------------------------------------
		public float RemainingLifeTime
		{
			get
			{
				return this.remainingLifeTime;
			}
		}
		//--------------------------------------------------------------------------
		public float RemainingGrowTime
		{
			get
			{
				return this.remainingGrowTime;
			}
		}
		//--------------------------------------------------------------------------
		public ENERGY_SPHERE_TYPE Type
		{
			get
			{
				return this.type;
			}
		}
		//--------------------------------------------------------------------------
		public ushort Amount
		{
			get
			{
				return this.amount;
			}
		}
		//--------------------------------------------------------------------------
		public ushort Score
		{
			get
			{
				return this.score;
			}
		}
		//--------------------------------------------------------------------------
		public float GrowTime
		{
			get
			{
				return this.growTime;
			}
		}
		//--------------------------------------------------------------------------
		public float Lifetime
		{
			get
			{
				return this.lifeTime;
			}
		}
		//----------------------------------------------------------------------------
	}
}
