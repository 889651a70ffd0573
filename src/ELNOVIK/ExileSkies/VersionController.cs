/*
 * Holds a version label set in the Inspector and exposes it read-only. The generic Controller base
 * is given this class as its type argument.
 */
namespace ELNOVIK.ExileSkies
{
	using UnityEngine;

	[System.Serializable]
	public sealed class VersionController : Controller<VersionController>
	{
		[SerializeField]
		private string version = "v0.00";
		//-----------------------------------------------------------------------
		public string Version
		{
			get
			{
				return this.version;
			}
		}
		//-----------------------------------------------------------------------
	}
}
