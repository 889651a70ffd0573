/*
 * Event codes, grouped in numbered bands by subject: messages and sync, players, bots and NPCs,
 * energy spheres, boost and heat, health, collisions, cannon shots and missiles.
 */
namespace ELNOVIK.ExileSkies
{
	public enum EXILE_SKIES_EVENT
	{
		UNKNOWN =								0,
		MESSAGE	=								1,
		SYNC	=								2,
		PLAYER_JOIN =							10,
		PLAYER_LEAVE =							11,
		OWNERS_STATS_UPDATE	=					12,	
		LEVEL_UP =								13,
		BOT_JOIN =								15,
		BOT_LEAVE =								16,
		NPC_DO_SPAWN_MINION =					17,
		NPC_SERVER_REPORT =						18,
		ENERGY_SPHERE_GROW_SPAWN =				20,
		ENERGY_SPHERE_GROW_COMPLETE =			21,
		ENERGY_SPHERE_DROP = 					25,
		ENERGY_SPHERE_CONSUME =                 26,
		ENERGY_SPHERE_DESPAWN =                 27,
		DYNAMIC_OBJECTS_UPDATE =				100,
		CLIENT_BOOST_STATE_CHANGE =				110,	
		BOOST_STATUS_UPDATE	=					112,
		HEAT_UPDATE =							113,
		OVERHEAT_UPDATE	=						114,
		MANUAL_OVERHEAT_FIX	= 					115,
		/// <summary>
		/// TARGET_TAG and USER_INPUT sit before HP_UPDATE but carry higher values; only the
		/// explicit numbers matter, not their order in the list.
		/// </summary>
		TARGET_TAG =							249,
		USER_INPUT =							250,
		HP_UPDATE	=							120,
		SHIP_EXPLOSION =						130,
		PENDING_COLLISIONS	=					140,
		PENDING_LAND_COLLISIONS	=				141,
		PLAYER_SHOOT_REQUEST =					150,
		SHOOT_RESULT	=						151,
		CANNON_RELOAD = 						152,
		PLAYER_MISSILE_REQUEST =				160,
		MISSILE_LAUNCH = 						161,
		MISSILE_HIT = 							162,
		MISSILE_TIMEOUT =						163,
		MISSILE_RELOAD = 						164,
	}
}
