/*
 * Named layer numbers for land, land borders, hit zones, energy spheres and missiles.
 */
namespace ELNOVIK.ExileSkies
{
	public enum LAYER
	{
		LAND						=	10,
		LAND_BORDER					=	11,
		HITZONE						=	20,
		ENERGY_SPHERE				=	21,
		MISSILE						=	22,
	}
}
