/*
 * Energy sphere kinds, plus a serializable spawn setting pairing a template name with a chance.
 */
using UnityEngine;
using System;

namespace ELNOVIK.ExileSkies
{
	public enum ENERGY_SPHERE_TYPE {
		EXPERIENCE,
		COOLDOWN,
		HEALTH
	}

	[System.Serializable]
	public class EnergySphereSpawnSetting
	{
		public string 	sphereTemplateName;
		public int 	  	chance;
	}
}
