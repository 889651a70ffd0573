/*
 * Death reasons in numbered bands: collisions from 1, engine and experience losses from 10, weapon
 * hits from 20, session ends from 100.
 */
namespace ELNOVIK.ExileSkies
{
	public enum EXILE_SKIES_DEATH_REASON
	{
		UNKNOWN						=	0,
		LAND_COLLISION				=	1,
		SHIP_COLLISION				=	2,
		ENGINE_OVERHEAT_DAMAGE		=	10,
		ENGINE_MELTDOWN				=	11,
		EXP_DEDUCTION				=	12,
		CANNON_HIT					=	20,
		MISSILE_HIT					=	21,
		LOGOUT						=	100,
		TIMEOUT						=	101,
		APP_ENTERED_BG				=	102,
		DISCONNECT					=	103,
		__CURSE						=	255
	}
}
